/*
 * Keeps one lane's molecular weight calibration: a lookup with one weight (or pI) per pixel row, a
 * curve of (pixel position, weight) sample pairs, and Rf anchor points that map pixel rows to Rf
 * values. Sample pairs come from a single standard lane (by pixel offset or by Rf), from two
 * standard lanes with Rf interpolated between them, from caller-supplied pairs, or from a local
 * standard's weights walked across a run of bands. FitCurve then refills the lookup from those
 * pairs, shapes it to be monotonic and hands it to the band tool. Later calls read the lookup by
 * position or search it for a weight. The copy constructor gives the new object the source's
 * lookup and Rf lists themselves rather than copies, so changes made through either object show in
 * both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// Positions throughout are pixel rows of m_pChannel, from 0 to GetLaneHeight() - 1, and most
    /// loops assume the lookup holds at least that many entries.
    /// </summary>
    internal class CLaneMolecularWeightAndRf
    {
        /// <summary>
        /// Codes passed to Band.GetMW and Band.SetMWValueType; only MW_BAND is used in this class,
        /// and only bands marked with it are turned into curve sample pairs.
        /// </summary>
        public const int MW_LOWER = 0;
        public const int MW_BAND = 1;
        public const int MW_UPPER = 2;
        /// <summary>
        /// Input and output for CalculateMWCurveNonStandard: first is the curve input (pixel
        /// position) and second the weight.
        /// </summary>
        public record SamplePair(double first, double second);
        /// <summary>
        /// Empty means the lane is uncalibrated; after a successful FitCurve it holds exactly one
        /// value per lane row, and FitCurve clears it again on failure.
        /// </summary>
        public List<double> m_molecularWeightLookup = new List<double>();
        /// <summary>
        /// Anchor points whose first is a pixel row and whose second is the Rf at that row; the
        /// segment searches below expect both to rise from one entry to the next.
        /// </summary>
        public List<RfLineValue> m_RfLineValues = new List<RfLineValue>();
        public CChannelLane m_pChannel;
        public bool m_bIsStandard;
        public CCurveFit m_MWCurve = new CCurveFit();
        public const int m_nMaxPrecision = 6; //used to make sure we don't go overboard with MW precision
        public const int m_nLimitedPrecision = 2;
        public const int m_nSigFigures = 4; //used to make sure we don't overly crowd screen precision
        /// <summary>
        /// Rf assigned to the last row when fewer than two anchors exist, so Rf then runs linearly
        /// from 0 at row 0 to this value.
        /// </summary>
        public double m_nMaxRfValue;
        private CLaneMolecularWeightAndRf()
        {
            this.m_nMaxRfValue = 1;
            this.m_pChannel = null;
            this.m_bIsStandard = false;

        }
        public CLaneMolecularWeightAndRf(CChannelLane pChannel)
        {
            this.m_nMaxRfValue = 1;
            this.m_pChannel = pChannel;
            this.m_bIsStandard = false;
        }
        /// <summary>
        /// The lists assigned here are the same objects held by pMW, so a later Clear or refit
        /// through either object changes both; m_nMaxRfValue is not taken from pMW and starts at 1.
        /// </summary>
        public CLaneMolecularWeightAndRf(CChannelLane pChannel, CLaneMolecularWeightAndRf pMW)
        {
            this.m_nMaxRfValue = 1;
            this.m_pChannel = pChannel;
            this.m_bIsStandard = pMW.m_bIsStandard;
            this.m_MWCurve = pMW.m_MWCurve;

            this.m_molecularWeightLookup = pMW.m_molecularWeightLookup;
            this.m_RfLineValues = pMW.m_RfLineValues;
        }

        /// <summary>
        /// Resamples pMWLookup, which has nMWLookupSize entries, onto this lane's height; a null
        /// array leaves the current lookup untouched but still stores nMaxRF.
        /// </summary>
        public void InitializeForCreation(long nMWLookupSize, double[] pMWLookup, double nMaxRF)
        {
            m_nMaxRfValue = nMaxRF;
            if (pMWLookup != null)
            {
                long laneHeight = this.m_pChannel.GetLaneHeight();
                this.m_molecularWeightLookup.Clear();

                for (int i = 0; i < laneHeight; i++)
                {
                    // Picks the source entry at or below the proportional position; with 1000
                    // source entries and a 500-row lane, row 3 reads entry 6, and the last row
                    // reads entry 998, so the index stays below nMWLookupSize.
                    int nPosOfProfile = (int)(i * (nMWLookupSize / (double)laneHeight));
                    m_molecularWeightLookup.Add(pMWLookup[nPosOfProfile]);
                }
            }
        }

        public bool IsMWCalibrated()
        {
            // Calibration is judged only by whether the lookup holds entries.
            return m_molecularWeightLookup.Count == 0 ? false : true;
        }

        /// <summary>
        /// Clamps the index into the lookup, so with 500 entries an index of 700 reads entry 499
        /// and -3 reads entry 0.
        /// </summary>
        public double GetMWProfileValue(int nIndex)
        {
            nIndex = Math.Max(0, nIndex);
            nIndex = Math.Min(this.m_molecularWeightLookup.Count - 1, nIndex);
            // The empty check must come before indexing because clamping an empty list yields -1.
            if (this.m_molecularWeightLookup.Count == 0)
                return 0;
            return m_molecularWeightLookup[nIndex];
        }

        /// <summary>
        /// Keeps nNewHeight entries starting at nStartPoint; with 500 entries, start 20 and height
        /// 400 it keeps entries 20 to 419, and Skip and Take simply return fewer entries when the
        /// range runs past the end.
        /// </summary>
        public void TrimMWLookup(int nStartPoint, int nNewHeight)
        {
            if (m_molecularWeightLookup.Count == 0)
                return;
            m_molecularWeightLookup = m_molecularWeightLookup.Skip(nStartPoint).Take(nNewHeight).ToList();
        }

        public void AddSamplePair(double nInput, double nOutput)
        {
            m_MWCurve.AddSamplePair(nInput, nOutput, null, false, false);
        }

        public bool DeleteSamplePair(double nInput)
        {
            return m_MWCurve.DeleteSamplePair(nInput);
        }

        public void ClearSamplePairs()
        {
            m_MWCurve.ClearSamplePairs();
        }

        /// <summary>
        /// Returns the pair's index inside the curve, or -1 when no pair is at that position, which
        /// is how the band-clearing code below tests it.
        /// </summary>
        public int ExistsSamplePair(double nPosition)
        {
            return m_MWCurve.ExistsSamplePair(nPosition);
        }

        /// <summary>
        /// A lane marked as a standard is left alone and reports success; otherwise pairs are
        /// rebuilt from the standard's bands shifted by the two start positions, fitted, and passed
        /// to the band tool together with the first and last pair inputs.
        /// </summary>
        public bool SetWeightsByGel(CLaneBands pStandardBands, int nCurveType, string /*CString*/ strUnitType, int nYStartPos, int nYStartPosStandard)
        {
            bool bSucceeded = true;
            if (!m_bIsStandard)
            {
                SetUpMWCurve(pStandardBands, true, nYStartPos, nYStartPosStandard);
                double nFirstInput, nLastInput;
                bSucceeded = FitCurve(nCurveType, strUnitType, out nFirstInput, out nLastInput);
                if (bSucceeded)
                    m_pChannel.m_pBands.GetBandMWTool().SetWeights(m_molecularWeightLookup, nFirstInput, nLastInput);
            }
            return bSucceeded;
        }

        /// <summary>
        /// Builds pairs by interpolating each weight's Rf between the left and right standards
        /// according to where nStartPos lies between their start positions, then fits and hands the
        /// weights on.
        /// </summary>
        public bool CalcMWLinesTwoStd(int nCurveType, CLaneBands pLeftBands, CLaneBands pRightBands,
            string /*CString*/ strUnitType, int nStartPos, int nLeftStartPos, int nRightStartPos)
        {
            //set up curve with new standards
            SetUpMWCurve(pLeftBands, pRightBands, nStartPos, nLeftStartPos, nRightStartPos);
            double nFirstInput, nLastInput;
            bool bSucceeded = FitCurve(nCurveType, strUnitType, out nFirstInput, out nLastInput);
            if (bSucceeded)
                m_pChannel.m_pBands.GetBandMWTool().SetWeights(m_molecularWeightLookup, nFirstInput, nLastInput);
            return bSucceeded;
        }

        /// <summary>
        /// Fits whatever pairs the curve already holds, without rebuilding them, and passes false
        /// as the fourth SetWeights argument, as SetWeightsByRf does.
        /// </summary>
        public bool CalculateMWCurve(int nCurveType, string /*CString*/ strUnitType)
        {
            double nFirstInput, nLastInput;
            bool bSucceeded = FitCurve(nCurveType, strUnitType, out nFirstInput, out nLastInput);
            if (bSucceeded)
                m_pChannel.m_pBands.GetBandMWTool().SetWeights(m_molecularWeightLookup, nFirstInput, nLastInput, false);
            return bSucceeded;
        }

        /// <summary>
        /// Replaces all curve pairs with the given ones, resets band weights with -1, fits, and on
        /// return the curve again holds no pairs; only the lookup and the band tool keep the
        /// result.
        /// </summary>
        public bool CalculateMWCurveNonStandard(SamplePair[] pairs, int nCurveType, string /*CString */ strUnitType)
        {
            this.m_MWCurve.ClearSamplePairs();

            foreach (var pair in pairs)
            {
                this.m_MWCurve.AddSamplePair(pair.first, pair.second);
            }

            this.m_pChannel.m_pBands.GetBandMWTool().ResetBandMW(-1);

            bool bSucceeded = CalculateMWCurve(nCurveType, strUnitType);
            // After this a plain CalculateMWCurve would fit an empty pair set, so callers must
            // supply pairs again before refitting.
            this.m_MWCurve.ClearSamplePairs();

            return bSucceeded;
        }

        /// <summary>
        /// Places each standard band at the row of this lane where its Rf falls, using this lane's
        /// own Rf mapping, so lanes of different height or offset still line up by Rf.
        /// </summary>
        public bool SetWeightsByRf(CLaneBands pStandardBands, int nCurveType, string /*CString */ strUnitType)
        {

            SetUpMWCurve(pStandardBands, false);
            double nFirstInput, nLastInput;
            bool bSucceeded = FitCurve(nCurveType, strUnitType, out nFirstInput, out nLastInput);
            if (bSucceeded)
                m_pChannel.m_pBands.GetBandMWTool().SetWeights(m_molecularWeightLookup, nFirstInput, nLastInput, false);

            return bSucceeded;
        }

        /// <summary>
        /// Band weights are reset with 0 here, while the curve set-up paths reset them with -1.
        /// </summary>
        public void ClearMW()
        {
            m_pChannel.m_pBands.GetBandMWTool().ResetBandMW(0);
            m_molecularWeightLookup.Clear();
            m_bIsStandard = false;
            m_MWCurve.ClearSamplePairs();
        }

        /// <summary>
        /// pMax is the lane height; pMaxHeight is the largest lookup value, kept within float range
        /// and capped at three times the largest band weight, so a lookup peak of 900 with a top
        /// band of 200 gives 600.
        /// </summary>
        public void GetMaxVals(out int pMax, out float pMaxHeight)
        {
            long laneHeight = this.m_pChannel.GetLaneHeight();
            pMax = (int)laneHeight;
            pMaxHeight = 0.0f;
            if (this.m_molecularWeightLookup.Count == 0)
                return;

            for (int nCount = 0; nCount < laneHeight; nCount++)
            {
                // Pinning to float.MaxValue keeps the cast below from turning into infinity.
                if (this.m_molecularWeightLookup[nCount] > float.MaxValue)
                {
                    pMaxHeight = float.MaxValue;
                }
                else if (this.m_molecularWeightLookup[nCount] > pMaxHeight)
                {
                    pMaxHeight = (float)this.m_molecularWeightLookup[nCount];
                }
            }
            //adjust scale to be no more than 3x the top reference band
            float nRefMW = (float)this.m_pChannel.m_pBands.GetBandMWTool().GetMaxBandMW();
            if (pMaxHeight > (3 * nRefMW))
            {
                pMaxHeight = 3 * nRefMW;
            }
            return;
        }

        /// <summary>
        /// Unlike GetMWProfileValue this does not clamp: a position outside the lane, or an
        /// uncalibrated lane, gives 0.
        /// </summary>
        public double GetMWOnPosition(int nPosition)
        {
            double nCurrentMW = 0;
            int nLaneHeight = this.m_pChannel.GetLaneHeight();
            if (this.m_molecularWeightLookup.Count != 0)
            {
                if (nPosition >= 0 && nPosition < nLaneHeight)
                {
                    nCurrentMW = this.m_molecularWeightLookup[nPosition];
                }
            }
            return nCurrentMW;
        }

        /// <summary>
        /// Binary-searches the lookup for the weight and then moves one row if a neighbour is
        /// strictly closer than both the hit and the other neighbour; for rows 11, 12 and 13
        /// holding 50, 47 and 45, a target of 49.2 that lands on row 12 (difference 1.8) moves to
        /// row 11 (difference 0.8).
        /// </summary>
        public int FindPosFromMW(double nCurrentMW, string /*CString */ strUnitType)
        {
            int nRet = 0;
            int nHeight = this.m_pChannel.GetLaneHeight();
            if (this.m_molecularWeightLookup.Count == 0)
                return 0;

            // Only this exact unit string is searched as rising down the lane; every other unit is
            // searched as falling, matching the shaping FitCurve applies.
            if (strUnitType == "pI (Ascending)")
            {
                nRet = SORT.BinarySearchPositionIncreasing(m_molecularWeightLookup, nCurrentMW, 0, nHeight - 1);
            }
            else
            {
                nRet = SORT.BinarySearchPositionDecreasing(m_molecularWeightLookup, nCurrentMW, 0, nHeight - 1);
            }

            double nDiff = Math.Abs(nCurrentMW - this.m_molecularWeightLookup[nRet]);
            double nWeightLowerDiff = double.MaxValue;
            double nWeightUpperDiff = double.MaxValue;

            if (nRet != 0)
            {
                nWeightLowerDiff = Math.Abs(nCurrentMW - this.m_molecularWeightLookup[nRet - 1]);
            }

            if (nRet < nHeight - 1)
            {
                nWeightUpperDiff = Math.Abs(nCurrentMW - this.m_molecularWeightLookup[nRet + 1]);
            }

            // When both neighbours are equally close, neither branch fires and the search result
            // is kept.
            if (nWeightLowerDiff < nDiff && nWeightLowerDiff < nWeightUpperDiff)
            {
                nRet--;
            }
            else if (nWeightUpperDiff < nDiff && nWeightUpperDiff < nWeightLowerDiff)
            {
                nRet++;
            }

            return nRet;
        }

        /// <summary>
        /// Band numbers are 1-based, hence the - 1 when turning them into band indexes; the lookup
        /// is cleared first, so the lane reads as uncalibrated until the next fit.
        /// </summary>
        public bool SetNewMWLines(Band pPrevBand, Band pClosestBand, int nInitialWeight, CLocalStandard pStd)
        {
            int numberOfBands = m_pChannel.m_pBands.GetNumberOfBands();
            m_molecularWeightLookup.Clear();
            double nWeight;
            int nWeightsEndPoint;
            int nCurrentWeight = nInitialWeight;

            // Previous band lies above the closest one: clear the range, walk weights down the
            // lane from the closest band, and if the range began at the first band, also fill the
            // bands above it with the weights before nInitialWeight.
            if (pPrevBand.GetNumber() < pClosestBand.GetNumber())
            {
                int nCurrentBand = pPrevBand.GetNumber() - 1;
                int nEndBandIndex = pClosestBand.GetNumber() - 1;

                ClearSelectedMWValues(nCurrentBand, nEndBandIndex);
                FindWeightsDown(nEndBandIndex, pStd, ref nCurrentWeight, out nWeight);

                if (nCurrentBand == 0 && nInitialWeight > 0)
                {
                    nCurrentWeight = nInitialWeight - 1;
                    // Takes the smaller of nEndBandIndex - 1 and nInitialWeight - 1, so no more
                    // bands are filled than there are weights before the initial one; with end
                    // index 5 and initial weight 3, bands 2, 1 and 0 get weights 2, 1 and 0 when
                    // all are used.
                    nWeightsEndPoint = nEndBandIndex - 1 > (nInitialWeight - 1) ? (nInitialWeight - 1) : (nEndBandIndex - 1);

                    for (int nWeightsIndex = nWeightsEndPoint; nWeightsIndex >= 0; nWeightsIndex--)
                    {
                        // Unused standard weights are skipped, and the bounds test comes first so
                        // GetWeightUsed is never asked about a negative index.
                        while (nCurrentWeight >= 0 && !pStd.GetWeightUsed(nCurrentWeight))
                        {
                            nCurrentWeight--;
                        }

                        nWeight = pStd.GetWeight(nCurrentWeight);
                        if (nWeight != -1)
                        {
                            Band pBand = m_pChannel.m_pBands.GetBandByIndex(nWeightsIndex);
                            pBand.SetMW(nWeight, 1);
                            pBand.SetMWValueType(CLaneMolecularWeightAndRf.MW_BAND);
                            m_MWCurve.AddSamplePair(pBand.GetPixelPosition(), nWeight);
                            nCurrentWeight--;
                        }
                    }
                }
            }
            else
            {
                // Closest band lies above the previous one: clear the range, walk weights up the
                // lane from the closest band, and if the range reached the last band, fill the
                // bands after it with the weights following nInitialWeight.
                int nCurrentBand = pClosestBand.GetNumber() - 1;
                int nEndBandIndex = pPrevBand.GetNumber() - 1;

                ClearSelectedMWValues(nCurrentBand, nEndBandIndex);
                FindWeightsUp(nCurrentBand, pStd, ref nCurrentWeight, out nWeight);

                if (nEndBandIndex == (numberOfBands - 1) && nInitialWeight < (pStd.GetNoWeights() - 1))
                {
                    nCurrentWeight = nInitialWeight + 1;

                    // With 8 bands, closest index 1, 8 weights and initial weight 5, 8 > 4 and 8
                    // <= 8 hold, so filling starts at band 6; with 8 bands, index 5, 10 weights
                    // and initial weight 3, 4 > 8 fails, so it starts at band 6 as nCurrentBand +
                    // 1.
                    if (((numberOfBands - nCurrentBand) + 1) > ((pStd.GetNoWeights() - nInitialWeight) + 1)
                        && numberOfBands <= pStd.GetNoWeights())
                        nWeightsEndPoint = nInitialWeight + 1;
                    else
                        nWeightsEndPoint = nCurrentBand + 1;

                    for (int nWeightsIndex = nWeightsEndPoint; nWeightsIndex < numberOfBands; nWeightsIndex++)
                    {
                        while (!pStd.GetWeightUsed(nCurrentWeight) && nCurrentWeight < pStd.GetNoWeights())
                        {
                            nCurrentWeight++;
                        }

                        nWeight = pStd.GetWeight(nCurrentWeight);
                        if (nWeight != -1)
                        {
                            Band pBand = m_pChannel.m_pBands.GetBandByIndex(nWeightsIndex);
                            pBand.SetMW(nWeight, 1);
                            pBand.SetMWValueType(CLaneMolecularWeightAndRf.MW_BAND);
                            m_MWCurve.AddSamplePair(pBand.GetPixelPosition(), nWeight);
                            nCurrentWeight++;
                        }
                    }
                }
            }
            return true;
        }

        public bool IsStandard()
        {
            return m_bIsStandard;
        }

        public void SetStandard(bool bIsStandard) { m_bIsStandard = bIsStandard; }

        /// <summary>
        /// Only bands with a weight set and marked MW_BAND become pairs; the position is either the
        /// band's pixel shifted by the start positions, kept only if it lies inside this lane, or
        /// the row this lane maps the band's Rf to.
        /// </summary>
        public void SetUpMWCurve(CLaneBands pStdBands, bool bUsePosition, int nYPos = 0, int nStdYPos = 0)
        {
            long nChannelHeight = this.m_pChannel.GetLaneHeight();

            ClearSamplePairs();
            for (int i = 0; i < pStdBands.GetNumberOfBands(); i++)
            {
                Band pBand = pStdBands.GetBandByIndex(i);
                if (pBand != null)
                {
                    double nMW = pBand.GetMW(CLaneMolecularWeightAndRf.MW_BAND);
                    int nMWValueType = pBand.GetMWValueType();
                    if (nMW != -1 && nMWValueType == CLaneMolecularWeightAndRf.MW_BAND)
                    {
                        if (bUsePosition)
                        {
                            // For a band at pixel 120 with nYPos 40 and nStdYPos 30 the pair is
                            // placed at row 110.
                            int nPos = pBand.GetPixelPosition() - nYPos + nStdYPos;
                            if (nPos >= 0 && nPos <= nChannelHeight - 1)
                            {
                                AddSamplePair(nPos, pBand.GetMW(CLaneMolecularWeightAndRf.MW_BAND));
                            }
                        }
                        else
                        {
                            double nRf = pBand.GetRf();
                            int nPos = FindPosFromRf(nRf);
                            if (nPos != -1)
                            {
                                AddSamplePair(nPos, pBand.GetMW(CLaneMolecularWeightAndRf.MW_BAND));
                            }
                        }
                    }
                }
            }
            // The null-conditional calls let this run when the lane has no band collection or
            // tool, unlike the two-standard overload below.
            this.m_pChannel.m_pBands?.GetBandMWTool()?.ResetBandMW(-1);
        }

        /// <summary>
        /// Each left band marked MW_BAND is paired with the first right band whose weight matches
        /// within 0.00001; left bands without a match add nothing.
        /// </summary>
        public void SetUpMWCurve(CLaneBands pLeftBands, CLaneBands pRightBands, int nStartPoint, int nLeftStartPoint, int nRightStartPoint)
        {
            ClearSamplePairs();
            int nPos;
            for (int i = 0; i < pLeftBands.GetNumberOfBands(); i++)
            {
                Band pBand = pLeftBands.GetBandByIndex(i);
                if (pBand.GetMWValueType() == CLaneMolecularWeightAndRf.MW_BAND)
                {
                    for (int j = 0; j < pRightBands.GetNumberOfBands(); j++)
                    {
                        Band pTopBand = pRightBands.GetBandByIndex(j);
                        if (Math.Abs(pBand.GetMW(CLaneMolecularWeightAndRf.MW_BAND) - pTopBand.GetMW(CLaneMolecularWeightAndRf.MW_BAND)) < 0.00001)
                        {
                            // With start points 100 and 300 and this lane at 150 the ratio is
                            // 0.25, so Rf values 0.40 and 0.48 blend to 0.42.
                            double nRatio = (nStartPoint - nLeftStartPoint) / (double)(nRightStartPoint - nLeftStartPoint);
                            double nRf = (pBand.GetRf() * (1 - nRatio) + pTopBand.GetRf() * nRatio);

                            nPos = -1;
                            nPos = FindPosFromRf(nRf);
                            if (nPos == -1)
                            {
                                break;
                            }
                            AddSamplePair(nPos, pBand.GetMW(CLaneMolecularWeightAndRf.MW_BAND));
                            break;
                        }
                    }
                }
            }
            this.m_pChannel.m_pBands.GetBandMWTool().ResetBandMW(-1);
        }

        /// <summary>
        /// The lookup is first filled with nHeight zeros so every row exists; an unknown curve type
        /// leaves bSucceeded false, which clears the lookup and marks the lane uncalibrated.
        /// </summary>
        public bool FitCurve(int nCurveType, string /*CString */ strUnitType, out double nFirstInput, out double nLastInput)
        {
            bool bSucceeded = false;
            double dblOut = 0;
            nFirstInput = 0;
            nLastInput = 0;
            int nHeight = this.m_pChannel.GetLaneHeight();
            this.m_molecularWeightLookup.Clear();
            this.m_molecularWeightLookup.AddRange(
                Enumerable.Range(0, nHeight).Select(_ => 0.0)
                );
            double[] lookupBuffer;
            switch (nCurveType)
            {
                case 0:
                    bSucceeded = this.m_MWCurve.FitN(1, out dblOut);
                    break;
                case 1:
                    bSucceeded = this.m_MWCurve.FitN(2, out dblOut);
                    break;
                case 2:
                    // Types 2 and 5 let the curve write straight into a buffer of lane length,
                    // which is copied to an array and back because FitN fills an array rather than
                    // the list.
                    lookupBuffer = this.m_molecularWeightLookup.ToArray();
                    bSucceeded = this.m_MWCurve.FitN(5, out dblOut, lookupBuffer, nHeight);
                    this.m_molecularWeightLookup.Clear();
                    this.m_molecularWeightLookup.AddRange(lookupBuffer);
                    break;
                case 3:
                    bSucceeded = this.m_MWCurve.FitN(6, out dblOut);
                    break;
                case 4:
                    bSucceeded = this.m_MWCurve.FitN(3, out dblOut);
                    break;
                case 5:
                    lookupBuffer = this.m_molecularWeightLookup.ToArray();
                    bSucceeded = this.m_MWCurve.FitN(14, out dblOut, lookupBuffer, nHeight);
                    this.m_molecularWeightLookup.Clear();
                    this.m_molecularWeightLookup.AddRange(lookupBuffer);
                    break;
            }

            if (bSucceeded)
            {
                switch (nCurveType)
                {
                    case 2:
                        //do nothing
                        break;
                    case 5:
                        //do nothing
                        break;
                    default:
                        // The other types fill each row by asking the fitted curve for its
                        // prediction at that row.
                        for (int i = 0; i < nHeight; i++)
                        {
                            double curveOutput;
                            this.m_MWCurve.GetOutputPrediction(i, out curveOutput);
                            this.m_molecularWeightLookup[i] = curveOutput;
                        }
                        break;
                }

                //make sure things are looking right for the unit type
                if (strUnitType == "pI (Ascending)")
                {
                    // Rows from the bottom upward are raised to the lane maximum until one already
                    // equals it; [1, 3, 5, 4, 2] becomes [1, 3, 5, 5, 5], and row 0 is never
                    // touched.
                    double nMax = 0;
                    for (int i = 0; i < nHeight; i++)
                    {
                        nMax = Math.Max(this.m_molecularWeightLookup[i], nMax);
                    }

                    for (int i = nHeight - 1; i > 0; i--)
                    {
                        if (this.m_molecularWeightLookup[i] < nMax)
                        {
                            this.m_molecularWeightLookup[i] = nMax;
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                else
                {
                    // Each row is capped at the row above it, making the lookup non-increasing,
                    // which the decreasing binary search in FindPosFromMW depends on; [10, 8, 9,
                    // 7] becomes [10, 8, 8, 7].
                    for (int i = 1; i < nHeight; i++)
                    {
                        if (this.m_molecularWeightLookup[i] > this.m_molecularWeightLookup[i - 1])
                        {
                            this.m_molecularWeightLookup[i] = this.m_molecularWeightLookup[i - 1];
                        }
                    }
                }
                // First and last inputs are read from pair 0 and the last pair in the order the
                // curve holds them.
                GetFirstAndLastInput(out nFirstInput, out nLastInput);

            }
            else
            {
                this.m_molecularWeightLookup.Clear();
            }
            return bSucceeded;
        }

        /// <summary>
        /// Inclusive band range; setting weight -1 and value type 0 makes SetUpMWCurve skip these
        /// bands, and any curve pair at a band's pixel is removed by the index ExistsSamplePair
        /// returns.
        /// </summary>
        public void ClearSelectedMWValues(int nStartBandIndex, int nEndBandIndex)
        {
            for (int i = nStartBandIndex; i <= nEndBandIndex; i++)
            {
                Band pBand = m_pChannel.m_pBands.GetBandByIndex(i);
                pBand.SetMW(-1, 1);
                pBand.SetMWValueType(0);
                int existsSamplePair = this.m_MWCurve.ExistsSamplePair(pBand.GetPixelPosition());
                if (existsSamplePair != -1)
                {
                    this.m_MWCurve.DeleteSamplePair(existsSamplePair);
                }
            }
        }

        /// <summary>
        /// Starting at nEndBandIndex and moving to higher band indexes, gives each band the next
        /// used weight of the standard and adds it as a pair, stopping when GetWeight returns -1 or
        /// when the next weight already sits on a later band; nCurrentWeight is left just past the
        /// last weight assigned.
        /// </summary>
        public void FindWeightsDown(int nEndBandIndex, CLocalStandard pStd, ref int nCurrentWeight, out double nWeight)
        {
            nWeight = 0;
            int numberOfBands = m_pChannel.m_pBands.GetNumberOfBands();
            int nCurrentBand = nEndBandIndex;
            bool bExistWeights = false;

            if (nCurrentBand >= numberOfBands)
                return;

            //move to the first used weight in the std
            while (!pStd.GetWeightUsed(nCurrentWeight) && nCurrentWeight < pStd.GetNoWeights())
            {
                nCurrentWeight++;
            }

            nWeight = pStd.GetWeight(nCurrentWeight);

            //if there weights to use
            if (nWeight != -1)
            {
                Band pBand = m_pChannel.m_pBands.GetBandByIndex(nCurrentBand);
                // Any pair already at this pixel is deleted before adding, so each band pixel
                // holds one pair from this walk.
                int nExistingIndx = this.m_MWCurve.ExistsSamplePair(pBand.GetPixelPosition());
                if (nExistingIndx != -1)
                {
                    this.m_MWCurve.DeleteSamplePair(nExistingIndx);
                }
                pBand.SetMW(nWeight, 1);
                pBand.SetMWValueType(1);
                m_MWCurve.AddSamplePair(pBand.GetPixelPosition(), nWeight);
                nCurrentWeight++;
            }
            else
            {
                bExistWeights = true;
            }

            // After the first band, the next used weight is looked up before deciding whether to
            // continue.
            nCurrentBand++;
            while (!pStd.GetWeightUsed(nCurrentWeight) && nCurrentWeight < pStd.GetNoWeights())
            {
                nCurrentWeight++;
            }
            nWeight = pStd.GetWeight(nCurrentWeight);
            if (nWeight != -1)
            {
                //if we have a weight in the std for the band we are checking then don't overwrite this one
                for (int i = nCurrentBand; i < numberOfBands; i++)
                {
                    if (Math.Abs(m_pChannel.m_pBands.GetBandByIndex(i).GetMW(CLaneMolecularWeightAndRf.MW_BAND) - nWeight)
                        < 0.0001)
                    {
                        bExistWeights = true;
                        break;
                    }
                }
            }
            else
            {
                bExistWeights = true;
            }

            //loop will never be true if bExistWeights is true so start
            while (!bExistWeights && nCurrentBand < numberOfBands)
            {
                Band pBand = m_pChannel.m_pBands.GetBandByIndex(nCurrentBand);
                int nExistingIndx = this.m_MWCurve.ExistsSamplePair(pBand.GetPixelPosition());
                if (nExistingIndx != -1)
                {
                    this.m_MWCurve.DeleteSamplePair(nExistingIndx);
                }
                pBand.SetMW(nWeight, 1);
                pBand.SetMWValueType(CLaneMolecularWeightAndRf.MW_BAND);
                m_MWCurve.AddSamplePair(pBand.GetPixelPosition(), nWeight);
                nCurrentWeight++;
                nCurrentBand++;

                //find the weight to use
                while (!pStd.GetWeightUsed(nCurrentWeight) && nCurrentWeight < pStd.GetNoWeights())
                {
                    nCurrentWeight++;
                }
                nWeight = pStd.GetWeight(nCurrentWeight);

                //if no weights in the std left then do not move into the band loop, or if there are other weights in the std for these bands
                if (nWeight != -1)
                {
                    //if we have a weight in the std for the band we are checking then don't overwrite this one
                    for (int i = nCurrentBand; i < numberOfBands; i++)
                    {
                        if (Math.Abs(m_pChannel.m_pBands.GetBandByIndex(i).GetMW(CLaneMolecularWeightAndRf.MW_BAND) - nWeight)
                                < 0.0001)
                        {
                            bExistWeights = true;
                            break;
                        }
                    }
                }
                else
                {
                    // Setting the band past the end and the flag both end the outer walk, as does
                    // the break.
                    nCurrentBand = numberOfBands + 1;
                    bExistWeights = true;
                    break;
                }
            }
            return;
        }

        /// <summary>
        /// Only the inputs (pixel positions) of the two pairs are returned; the weights are
        /// discarded.
        /// </summary>
        public void GetFirstAndLastInput(out double dFirst, out double dLast)
        {
            double value;
            this.m_MWCurve.GetPairValue(0, out dFirst, out value);
            this.m_MWCurve.GetPairValue(this.m_MWCurve.GetPairCount() - 1, out dLast, out value);
        }

        /// <summary>
        /// Mirror of FindWeightsDown: from nStartBandIndex toward band 0, each band gets the
        /// previous used weight, and the walk stops when the weight index drops below 0, GetWeight
        /// returns -1, or the weight already sits on a band above.
        /// </summary>
        public void FindWeightsUp(int nStartBandIndex, CLocalStandard pStd, ref int nCurrentWeight, out double nWeight)
        {
            nWeight = 0;
            int nCurrentBand = nStartBandIndex;
            bool bExistWeights = false;

            if (nCurrentBand < 0)
                return;

            //move to the first used weight in the std
            while (nCurrentWeight >= 0 && !pStd.GetWeightUsed(nCurrentWeight))
            {
                nCurrentWeight--;
            }

            nWeight = pStd.GetWeight(nCurrentWeight);
            //if there are weights that we can draw
            if (nWeight != -1)
            {
                Band pBand = m_pChannel.m_pBands.GetBandByIndex(nCurrentBand);
                int nExistingIndx = this.m_MWCurve.ExistsSamplePair(pBand.GetPixelPosition());
                if (nExistingIndx != -1)
                {
                    this.m_MWCurve.DeleteSamplePair(nExistingIndx);
                }
                pBand.SetMW(nWeight, 1);
                pBand.SetMWValueType(CLaneMolecularWeightAndRf.MW_BAND);
                m_MWCurve.AddSamplePair(pBand.GetPixelPosition(), nWeight);
                nCurrentWeight--;
            }
            else
            {
                bExistWeights = true;
            }

            nCurrentBand--;
            while (nCurrentWeight >= 0 && !pStd.GetWeightUsed(nCurrentWeight))
            {
                nCurrentWeight--;
            }

            // Testing the index before calling GetWeight ends the walk once the standard's weights
            // are exhausted below index 0.
            if (nCurrentWeight < 0)
            {
                bExistWeights = true;
            }
            else
            {
                nWeight = pStd.GetWeight(nCurrentWeight);
                if (nWeight != -1)
                {
                    //if we have a weight in the std for the band we are checking then don't overwrite this one
                    for (int i = nCurrentBand; i >= 0; i--)
                    {
                        if (Math.Abs(m_pChannel.m_pBands.GetBandByIndex(i).GetMW(CLaneMolecularWeightAndRf.MW_BAND) - nWeight)
                            < 0.0001)
                        {
                            bExistWeights = true;
                            break;
                        }
                    }
                }
                else
                {
                    bExistWeights = true;
                }
            }

            while (!bExistWeights && nCurrentBand >= 0)
            {
                //if there weights to use
                Band pBand = m_pChannel.m_pBands.GetBandByIndex(nCurrentBand);
                int nExistingIndx = this.m_MWCurve.ExistsSamplePair(pBand.GetPixelPosition());
                if (nExistingIndx != -1)
                {
                    this.m_MWCurve.DeleteSamplePair(nExistingIndx);
                }
                pBand.SetMW(nWeight, 1);
                pBand.SetMWValueType(CLaneMolecularWeightAndRf.MW_BAND);
                m_MWCurve.AddSamplePair(pBand.GetPixelPosition(), nWeight);
                nCurrentWeight--;
                nCurrentBand--;

                //find the weight to use
                while (nCurrentWeight >= 0 && !pStd.GetWeightUsed(nCurrentWeight))
                {
                    nCurrentWeight--;
                }

                if (nCurrentWeight < 0)
                {
                    break;
                }
                else
                {

                    nWeight = pStd.GetWeight(nCurrentWeight);
                    //if there are weights that we can draw
                    if (nWeight != -1)
                    {
                        //if we have a weight in the std for the band we are checking then don't overwrite this one
                        for (int i = nCurrentBand; i >= 0; i--)
                        {
                            if (Math.Abs(m_pChannel.m_pBands.GetBandByIndex(i).GetMW(CLaneMolecularWeightAndRf.MW_BAND) - nWeight)
                                < 0.0001)
                            {
                                bExistWeights = true;
                                break;
                            }
                        }
                    }
                    else
                    {
                        bExistWeights = true;
                        break;
                    }
                }
            }
            return;
        }

        /// <summary>
        /// With fewer than two anchors Rf rises linearly from 0 to m_nMaxRfValue, so in a 501-row
        /// lane with maximum 1 row 250 gives 0.5; otherwise the row is placed on the anchor segment
        /// covering it.
        /// </summary>
        public double GetRFProfileValue(int nIndex)
        {
            long laneHeight = this.m_pChannel.GetLaneHeight();
            if (m_RfLineValues.Count < 2)
            {
                return nIndex * m_nMaxRfValue / (laneHeight - 1);
            }
            else
            {
                //interpolate from the rf map.
                int rf_line_val = 0;
                int countRfVals = m_RfLineValues.Count;
                // Stops at the first anchor at or below the row; clamping to segment 1 or the last
                // segment makes rows beyond the anchors extrapolate the end segments, and with
                // anchors (100, 0.2) and (300, 0.6) row 200 gives 0.002 * 200 + 0 = 0.4.
                for (; rf_line_val < countRfVals && nIndex > m_RfLineValues[rf_line_val].first; ++rf_line_val)
                { }

                if (rf_line_val == 0)
                {
                    ++rf_line_val;
                }
                if (rf_line_val == countRfVals)
                {
                    --rf_line_val;
                }
                double gradient = 0;
                double intercept = 0;
                CalculateLineParameters(rf_line_val, out gradient, out intercept);
                return gradient * nIndex + intercept;
            }
        }

        /// <summary>
        /// Inverse of GetRFProfileValue: adding 0.5 before the int cast rounds non-negative results
        /// to the nearest row, so with 501 rows and maximum 1 an Rf of 0.42 gives row 210.
        /// </summary>
        public int FindPosFromRf(double nRFValue)
        {
            int rfReturn;
            long laneHeight = this.m_pChannel.GetLaneHeight();

            if (m_RfLineValues.Count() < 2)
            {
                rfReturn = (int)((nRFValue * (laneHeight - 1)) / m_nMaxRfValue + 0.5);
            }
            else
            {
                //interpolate from the rf map.
                int rf_line_val = 0;

                int countRfVals = m_RfLineValues.Count;
                // Segments are found by Rf here, so anchor Rf values are expected to rise; with
                // anchors (100, 0.2) and (300, 0.6), Rf 0.5 gives (0.5 - 0) / 0.002 + 0.5 = 250.5,
                // cast to row 250.
                for (; rf_line_val < countRfVals && nRFValue > m_RfLineValues[rf_line_val].second; ++rf_line_val)
                { }

                if (rf_line_val == 0)
                {
                    ++rf_line_val;
                }
                if (rf_line_val == countRfVals)
                {
                    --rf_line_val;
                }
                {
                    double gradient = 1;
                    double intercept = 0;
                    CalculateLineParameters(rf_line_val, out gradient, out intercept);
                    rfReturn = (int)((nRFValue - intercept) / gradient + 0.5);
                }
            }
            return rfReturn;
        }

        /// <summary>
        /// Line through anchors rf_line_val - 1 and rf_line_val, so the index must be at least 1
        /// and below the anchor count; two anchors at the same row use -1 as the denominator to
        /// avoid dividing by zero.
        /// </summary>
        public void CalculateLineParameters(int rf_line_val, out double nGradient, out double nIntercept)
        {
            int denominator = m_RfLineValues[rf_line_val - 1].first - m_RfLineValues[rf_line_val].first;
            if (denominator == 0)
            {
                denominator = -1;
            }

            nGradient = (m_RfLineValues[rf_line_val - 1].second - m_RfLineValues[rf_line_val].second) / denominator;
            nIntercept = m_RfLineValues[rf_line_val - 1].second - nGradient * m_RfLineValues[rf_line_val - 1].first;
        }

        /// <summary>
        /// Replaces the anchors with the first nNumRFLines entries of both arrays, which must each
        /// hold at least that many; if the count or any entry differs from before, the band
        /// collection is asked to update its Rf values from this object, and the result reports
        /// whether anything changed.
        /// </summary>
        public bool CalculateNewRf(int[] pXPointsCurrentLane, float[] pRFVals, int nNumRFLines)
        {
            bool bModified = false;
            List<RfLineValue> tempPoints = new List<RfLineValue>();
            // The old anchors are copied first because the Clear below empties the same list they
            // would be compared against.
            tempPoints.AddRange(m_RfLineValues);

            m_RfLineValues.Clear();
            for (int i = 0; i < nNumRFLines; i++)
            {
                m_RfLineValues.Add(new RfLineValue(pXPointsCurrentLane[i], pRFVals[i]));
            }

            if (tempPoints.Count != m_RfLineValues.Count)
            {
                bModified = true;
            }
            else
            {
                for (int i = 0; i < m_RfLineValues.Count; i++)
                {
                    if (tempPoints[i] != m_RfLineValues[i])
                    {
                        bModified = true;
                    }
                }
            }
            if (bModified)
            {
                this.m_pChannel.m_pBands.UpdateRf(this);
            }

            return bModified;
        }
    }
}
