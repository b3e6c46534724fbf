/*
 * Finds lane gaps across an image area by locating peaks in column 3 of the curves computed by a
 * CSpreadTransform. SetInputs stores the image, clips the search area and configures the
 * transform. CreateInitialGaps builds a full-height gap list plus four intermediate lists: three
 * horizontal strips from one peak detection, and one list from a second detection with a different
 * third argument. IdentifyFalseGaps, RemoveFalseGaps and RemoveWrongIntermed prune the
 * intermediate lists, and SelectGaps rebuilds the full-height gaps from one of them. The remaining
 * methods refine, measure, extend and classify m_LaneGaps. All of them share m_pImageTransform,
 * m_AOI and the two lists, so SetInputs and then CreateInitialGaps must succeed first.
 */
using System;

namespace CALTADEX.Port.D
{
internal class CLaneGapDetector
{
    private CTiff.CroppedTiff m_pTiff;    // Pointer to set of images
    /// <summary>
    /// In image coordinates and clipped to the image; transform column indexes used below are
    /// offsets from m_AOI.left.
    /// </summary>
    private CRect m_AOI;                          // Area to be searched

    private CLaneGapList m_LaneGaps = new CLaneGapList();    // List of detected gaps
    /// <summary>
    /// After CreateInitialGaps, indexes 0 to 2 hold the top-down strips and index 3 holds the
    /// second detection pass; the removal methods can shrink it.
    /// </summary>
    private CTypedPtrArray<CLaneGapList> m_IntermedGaps = new CTypedPtrArray<CLaneGapList>();
    /// <summary>
    /// Stays GAPS_UNKNOWN until DetermineInversion assigns it.
    /// </summary>
    private eGapType m_Inversion;                 // Type of gaps
    private CSpreadTransform m_pImageTransform;   // Helper for image transform details
    private CEdgeTransitionTransform m_pEdgeTransitionTransform;  // Helper for image edge transition details

    /// <summary>
    /// CreateInitialGaps makes one more list than this count.
    /// </summary>
    private const int NO_HORZ_STRIPS = 3;

    /// <summary>
    /// The null transform makes the guarded methods return early until SetInputs succeeds with a
    /// non-null image.
    /// </summary>
    public CLaneGapDetector()
    {
        m_pTiff = null;
        m_pImageTransform = null;
        m_pEdgeTransitionTransform = null;
        m_Inversion = eGapType.GAPS_UNKNOWN;
    }

    // Set the input image and an initial rectangular bounding box

    public bool SetInputs(CTiff.CroppedTiff pTiff)
    {
        return SetInputs(pTiff, CRect.zero);
    }

    /// <summary>
    /// Clears all previous results first. A null image also drops the transform and returns false.
    /// A non-null image reuses any existing transform instance.
    /// </summary>
    public bool SetInputs(CTiff.CroppedTiff pTiff, CRect AOI)
    {
        m_LaneGaps.Clear();
        m_IntermedGaps.RemoveAll();
        m_pEdgeTransitionTransform = null;

        if (pTiff != null)
        {
            m_pTiff = pTiff;

            // Inclusive coordinates: a 640 by 480 image gives (0, 0, 639, 479).
            CRect ImageRect = CRect.r(0, 0, m_pTiff.GetImageWidth() - 1, m_pTiff.GetImageHeight() - 1);
            AOI.IntersectRect(ImageRect, AOI);
            m_AOI = AOI;
            // The one-argument overload passes CRect.zero; whenever the clipped result equals
            // CRect.zero, the whole image is searched.
            if (m_AOI == CRect.zero)
            {
                m_AOI = ImageRect;
            }

            if (m_pImageTransform == null)
            {
                m_pImageTransform = new CSpreadTransform();
            }
            m_pImageTransform.SetInputs(m_pTiff, m_AOI);
            return true;
        }

        m_pTiff = null;
        m_pImageTransform = null;
        return false;
    }

    // This method creates the intial gap list.

    public bool CreateInitialGaps()
    {
        // Check the inputs are valid
        if (m_pImageTransform == null)
            return false;

        // Clearing here keeps repeated calls from piling up gaps.
        m_LaneGaps.Clear();
        m_IntermedGaps.RemoveAll();

        // Calculate transform curves
        if (!m_pImageTransform.CalcCurves(3, 5, true))
        {
            return false;
        }

        // Identify the peaks in the main curve
        m_pImageTransform.DetectPeaks(7, 350, 10, true, true);
        // At least two peaks in curve 3 are required; on failure the intermediate lists stay
        // empty, so methods that check their size return early.
        if (m_pImageTransform.GetPeakCount(3) < 2)
        {
            return false;
        }

        // Find the strongest peaks over the whole majority height of the AOI
        // These are the likely lane gaps

        int stripCount = NO_HORZ_STRIPS + 1;
        // Divides by four although only three strips come from the first pass. A height of 400
        // gives strips starting at top, top+100 and top+200, and integer division drops any
        // remainder.
        int intermedHeight = m_AOI.Height() / stripCount;

        for (int i = 0; i < stripCount; i++)
        {
            m_IntermedGaps.Add(new CLaneGapList());

        }

        // Reused for every peak; y is reset to the AOI top before each peak's strips are laid out.
        CPoint ValuePos = new CPoint();
        for (int i = 0; i < m_AOI.Width(); i++)
        {
            // i is an AOI-relative column; adding m_AOI.left converts it to image x.
            if (m_pImageTransform.IsPeakAt(i, 3, false))
            {

                ValuePos.x = i + m_AOI.left;
                ValuePos.y = m_AOI.top;

                double value;
                m_pImageTransform.GetValue(3, i, out value, false);

                CLaneGap pLaneGap = new CLaneGap(ValuePos, m_AOI.Height(), m_AOI, value);
                m_LaneGaps.AddGapToEnd(pLaneGap);

                // Each strip copy starts where the previous one ended because y advances by
                // intermedHeight after each add.
                for (int j = 0; j < NO_HORZ_STRIPS; j++)
                {
                    CLaneGap pIntermedGap = new CLaneGap(ValuePos, intermedHeight, m_AOI, value);
                    m_IntermedGaps[j].AddGapToEnd(pIntermedGap);
                    ValuePos.y += intermedHeight;
                }
            }
        }

        // Detect peaks again with different settings over the whole width
        // and keep them in the last intermediate list

        m_pImageTransform.DetectPeaks(7, 350, 40, true, true);
        // The detection now uses 40 instead of 10 as its third argument. ValuePos.y is not reset,
        // so once the first pass found any peak, these gaps start at top + 3 × intermedHeight, the
        // fourth strip.
        for (int i = 0; i < m_AOI.Width(); i++)
        {
            if (m_pImageTransform.IsPeakAt(i, 3, false))
            {
                ValuePos.x = i + m_AOI.left;
                double value;
                m_pImageTransform.GetValue(3, i, out value, false);
                CLaneGap pIntermedGap = new CLaneGap(ValuePos, intermedHeight, m_AOI, value);
                m_IntermedGaps[NO_HORZ_STRIPS].AddGapToEnd(pIntermedGap);
            }
        }

        return true;
    }

    public void IdentifyFalseGaps()
    {
        // Lists exist only after a successful CreateInitialGaps.
        if (m_IntermedGaps.GetSize() <= 0)
        {
            return;
        }

        // Auto-correlate the signal.
        // Auto-correlation should give us a rough estimate of gap spacing

        m_pImageTransform.AutoCorrelateCurves(true);
        m_pImageTransform.DetectAutoCorrPeaks(10, 100, 0);
        int gapSpacing = m_pImageTransform.GetMedianFromAutoCorr(3);
        // An estimate counts only if it is positive and at most two thirds of the AOI width; a
        // width of 900 allows up to 600. Otherwise detection reruns with other limits, and that
        // result is only tested for zero.
        if (gapSpacing <= 0 || gapSpacing > (m_AOI.Width() * 2 / 3))
        {
            m_pImageTransform.DetectAutoCorrPeaks(0, 10, 0);
            gapSpacing = m_pImageTransform.GetMedianFromAutoCorr(3);
        }

        if (gapSpacing != 0)
        {
            // The top strip is checked against the autocorrelation estimate and list 1 against the
            // autocovariance estimate.
            m_IntermedGaps[0].CheckGapSpacing(gapSpacing);
        }

        m_pImageTransform.AutoCovariateCurves(true);
        m_pImageTransform.DetectAutoCovPeaks(10, 100, 0);
        gapSpacing = m_pImageTransform.GetMedianFromAutoCov(3);
        if (gapSpacing <= 0 || gapSpacing > (m_AOI.Width() * 2 / 3))
        {
            m_pImageTransform.DetectAutoCovPeaks(0, 10, 0);
            gapSpacing = m_pImageTransform.GetMedianFromAutoCov(3);
        }

        if (gapSpacing != 0)
        {
            m_IntermedGaps[1].CheckGapSpacing(gapSpacing);
        }

        // Indexes 2 and 3 rely on the four lists CreateInitialGaps builds, so this runs before
        // RemoveWrongIntermed removes any.
        m_IntermedGaps[2].CheckGapSpacing(0);
        m_IntermedGaps[3].CheckGapSpacing(0);
    }

    public void RemoveFalseGaps()
    {
        // For each list whose TidyGaps returns true, gaps whose value is effectively zero get
        // their value refilled from curve 3.
        int intermedCount = m_IntermedGaps.GetSize();
        double value;
        CPoint position = new CPoint();
        int iGap;

        for (int iIntermed = 0; iIntermed < intermedCount; iIntermed++)
        {
            if (m_IntermedGaps[iIntermed].TidyGaps())
            {
                for (iGap = 0; iGap < m_IntermedGaps[iIntermed].GetNoOfGaps(); iGap++)
                {
                    CLaneGap pGap = m_IntermedGaps[iIntermed].GetGapAtIndex(iGap);
                    // Values within 1e-5 of zero count as unset; a gap at image x 250 with
                    // m_AOI.left 50 reads column 200.
                    if (Math.Abs(pGap.GetValue()) < 1e-5)
                    {

                        position.x = pGap.GetPosition(0).x;
                        position.x -= m_AOI.left;
                        m_pImageTransform.GetValue(3, position.x, out value, false);
                        pGap.SetValue(value);
                    }

                }

            }
        }
    }

    // Final gap selection methods.
    // Try to remove any remaining noise from the gap positions.

    public void SelectGaps()
    {
        int mediumCount = m_IntermedGaps.GetSize();
        if (mediumCount < 1)
        {
            return;
        }
        // Averages are truncated to int before they are ranked.
        int[] averageValues = new int[mediumCount];
        for (int i = 0; i < mediumCount; ++i)                   // for each intermediate area
        {
            int averageValue = (int)m_IntermedGaps[i].GetAverageValue();  // get the average gap value
            averageValues[i] = averageValue;
        }

        // create lookup table to store lengths sorted by each averagedPeakHeight
        int[] lengths = new int[mediumCount];
        for (int i = 0; i < mediumCount; ++i)                   // for each intermediate area
        {
            lengths[i] = i;
        }

        SORT.SortArrayDescending(averageValues, lengths, 0, mediumCount - 1);

        // Move each intermediate gap list, strongest first, to its own
        // horizontal strip of the AOI.

        int tempHeight = m_AOI.Height() / mediumCount;
        // The strongest list moves to the AOI top, the next one tempHeight lower, and so on; each
        // gap keeps the x of its first point.
        CPoint Ctr = new CPoint();
        Ctr.y = m_AOI.top;
        for (int i = 0; i < mediumCount; i++)
        {
            int index = lengths[i];
            for (int j = 0; j < m_IntermedGaps[index].GetNoOfGaps(); j++)
            {
                Ctr.x = m_IntermedGaps[index].GetGapAtIndex(j).GetPosition(0).x;
                m_IntermedGaps[index].GetGapAtIndex(j).Move(Ctr);
            }
            Ctr.y += tempHeight;
        }

        // Decide whether the gap spacing - which gaps to look at
        // First identify the most reliable - likely strongest - measurements
        int selected = 0;
        // Fewer than three lists leaves selected at 0, the strongest list.
        if (mediumCount > 2)
        {
            int pos1st = lengths[0];
            int pos2nd = lengths[1];
            int diff1st = m_IntermedGaps[pos1st].GetTypicalSpacing(false);
            int diff2nd = m_IntermedGaps[pos2nd].GetTypicalSpacing(false);

            // The comparison runs only when the top two spacings differ by at least a tenth of the
            // first. With 50 and 44 the gap of 6 is at least 5, so it runs.
            if (Math.Abs(diff1st - diff2nd) >= (diff1st / 10))
            {
                double dev1st = 0;
                double dev2nd = 0;

                for (int i = 2; i < mediumCount; i++)
                {
                    int pos = lengths[i];
                    int diff = m_IntermedGaps[pos].GetTypicalSpacing(false);
                    // Integer percentage deviations of each weaker list from the top two. Weights
                    // 1, 2, 4 halve each later list's say: a pc1 of 20 adds 20 at i = 2 but 10 at
                    // i = 3.
                    int pc1 = ((Math.Abs(diff - diff1st) * 100) / diff1st);
                    int pc2 = ((Math.Abs(diff - diff2nd) * 100) / diff2nd);

                    int weight = 1 << (i - 2);
                    dev1st += (pc1 / weight);
                    dev2nd += (pc2 / weight);
                }

                // Ties keep the strongest list.
                if (dev2nd < dev1st)
                {
                    selected = 1;
                }
            }
        }

        // Use the selected intermediate gap list for the full height gaps
        int index1 = lengths[selected];

        // Earlier full-height gaps are discarded; the new ones take the chosen list's x values,
        // span the whole AOI and start with value 0.0.
        m_LaneGaps.Clear();
        CPoint position = new CPoint();
        position.y = m_AOI.top;
        for (int j = 0; j < m_IntermedGaps[index1].GetNoOfGaps(); j++)
        {
            position.x = m_IntermedGaps[index1].GetGapAtIndex(j).GetPosition(0).x;

            CLaneGap pGap = new CLaneGap(position, m_AOI.Height(), m_AOI, 0.0);
            m_LaneGaps.AddGapToEnd(pGap);
        }
    }

    public void RemoveWrongIntermed()
    {
        int intermedCount = m_IntermedGaps.GetSize();
        if (intermedCount <= 0)
        {
            return;
        }

        // Remove the last intermediate if its spacing is close to that of the one before
        int diff1st = m_IntermedGaps[intermedCount - 1].GetTypicalSpacing(false);
        int diff2nd = m_IntermedGaps[intermedCount - 2].GetTypicalSpacing(false);
        // Spacings 47 and 50 differ by 3, which is under 50 / 10 = 5, so the last list is dropped.
        if (Math.Abs(diff1st - diff2nd) < (diff2nd / 10f))
        {
            m_IntermedGaps.RemoveAt(intermedCount - 1);
            intermedCount--;
        }

        // Remove any empty intermediate
        for (int i = intermedCount - 1; i >= 0; i--)
        {
            if (m_IntermedGaps[i].GetTypicalSpacing(false) == 0)
            {
                m_IntermedGaps.RemoveAt(i);
                intermedCount--;
            }
        }

        // Remove an intermediate with irregular gaps
        int iReg = 0;
        int iIreg = 0;
        for (int i = 0; i < intermedCount; i++)
        {
            // Counts lists whose spacing exceeds two thirds of the AOI width. A list is removed
            // only when exactly one exceeds it, and iIreg then holds its index.
            if (m_IntermedGaps[i].GetTypicalSpacing(false) > (m_AOI.Width() * 2 / 3))
            {
                iReg++;
                iIreg = i;
            }
        }

        if (iReg == 1)
        {
            m_IntermedGaps.RemoveAt(iIreg);
            intermedCount--;
        }
    }

    // Set lane centers as midpoint of intermediate gaps
    
    public void SetLaneCtrs()
    {
        if (m_LaneGaps.GetNoOfGaps() < 1)
        {
            return;
        }
        m_LaneGaps.SetLaneCtrs();
    }

    /// <summary>
    /// Each call builds a fresh edge-transition transform, replacing any earlier one, before the
    /// list fits its gaps to both transforms.
    /// </summary>
    public void AdjustGapsSpread(int TopType, int MidType, int BtmType, eAutoLaneType LaneType = eAutoLaneType.LT_NORMAL)
    {
        // A final gap rundown to give better placement
        if ((m_LaneGaps.GetNoOfGaps() < 1) || (m_pImageTransform == null))
        {
            return;
        }

        m_pEdgeTransitionTransform = new CEdgeTransitionTransform();

        m_LaneGaps.FitGapsToSpreadCurves(m_pImageTransform, m_pEdgeTransitionTransform, TopType, MidType, BtmType, LaneType);
    }

    public bool DetermineGapWidth()
    {
        if (m_pImageTransform == null)
        {
            return false;
        }

        // Find the sharpest gap signal transition
        int gapCount = m_LaneGaps.GetNoOfGaps();
        if (gapCount < 1)
        {
            return false;
        }

        // Find the spread, in pixels, of the edges of the trough centered on this position
        m_pImageTransform.DetectPeaks(7, 350, 10, true, true);
        int[] widths = new int[gapCount];
        for (int i = 0; i < (gapCount); ++i)                  // for each LaneGap
        {
            CLaneGap pLaneGap = m_LaneGaps.GetGapAtIndex(i);
            // Measured at each gap's mid-length point, converted to an AOI-relative column.
            int xPosition = pLaneGap.GetPosition(pLaneGap.GetLength() / 2).x;

            int w = m_pImageTransform.GetPeakWidth(3, xPosition - m_AOI.left, 90);
            widths[i] = w;
        }

        // Sorting ascending puts the zero widths, where no width was found, first.
        Array.Sort(widths);
        int iStart = 0;
        int iEnd = gapCount - 1;
        // Skips leading zero widths, i.e. gaps where no peak width was found. If every width is 0,
        // iStart ends at gapCount and no gap width is set.
        for (int i = 0; i < gapCount; i++)
        {
            if (widths[i] > 0)
            {
                break;
            }
            else
            {
                iStart = i + 1;
            }
        }
        if (iStart >= gapCount)
        {
            return false;
        }

        // Median over the nonzero widths. Sorted widths {0, 4, 5, 6, 20} give iStart 1, iEnd 4,
        // count 4, mid 2 and a median of (5 + 6) / 2 = 5.
        int count = iEnd - iStart + 1;
        int mid = (iStart + iEnd) / 2;
        int medianW;
        if ((count % 2) != 0)
        {
            medianW = widths[mid];
        }
        else
        {
            medianW = (widths[mid] + widths[mid + 1]) / 2;
        }

        // Restrict the measurements
        for (int i = iStart; i < gapCount; i++)
        {
            // Keeps widths from half to twice the median. In the example, 4 ≥ 5 / 2 = 2 keeps
            // iStart at 1; 20 is not under 10, so iEnd becomes 3. The recomputed median is
            // widths[2] = 5.
            if (widths[i] >= medianW / 2)
            {
                iStart = i;
                break;
            }
        }
        for (int i = gapCount - 1; i >= iStart; i--)
        {
            if (widths[i] < medianW * 2)
            {
                iEnd = i;
                break;
            }
        }

        count = iEnd - iStart + 1;
        mid = (iStart + iEnd) / 2;
        if ((count % 2) != 0)
        {
            medianW = widths[mid];
        }
        else
        {
            medianW = (widths[mid] + widths[mid + 1]) / 2;
        }

        // The single median width is applied to every gap in the list.
        m_LaneGaps.SetGapWidth(medianW);
        return true;
    }

    public void CalculateDataQuality()
    {
        if (m_pImageTransform == null)
        {
            return;
        }

        int typicalSpacing = m_LaneGaps.GetTypicalSpacing(true);
        if (typicalSpacing <= 0)
        {
            return;
        }

        // Rounded lane count: width 900 and spacing 200 give 4.5 + 0.5, truncated to 5.
        int noOfLanes = (int)(m_AOI.Width() / (float)typicalSpacing + 0.5);
        m_pImageTransform.CalculateDataQuality(noOfLanes);
    }

    public void AdjustGapsAuto(eAutoLaneType LaneType = eAutoLaneType.LT_NORMAL)
    {
        if (m_pImageTransform == null)
        {
            return;
        }

        // Get quality indexes for the signal curves
        float lowBorder = m_pImageTransform.GetQuality(2);
        float topBorder = m_pImageTransform.GetQuality(0);
        float btmBorder = m_pImageTransform.GetQuality(1);

        // If the borders are not too clear, use normal spreading
        float maxQual = Math.Max(topBorder, btmBorder);
        // Threshold is 65% of the better of the curve 0 and curve 1 qualities, clamped to 20..45.
        // A maximum of 80 gives 52, clamped to 45; a maximum of 20 gives 13, raised to 20.
        float border = (float)Math.Min(45.0, Math.Max(20.0, maxQual * 0.65));
        int mid;
        const int normal = 1;

        // Curve 2 quality above the threshold keeps the bottom spread type at 1; otherwise it
        // becomes 2. Top and middle always use 1.
        if(lowBorder > border)
        {
            mid = normal;
        }
        else
        {
            mid = 2;
        }

        AdjustGapsSpread(normal, normal, mid, LaneType);
    }

    // Return the gap area

    public CRect GetBoundingRect()
    {
        CRect boundingRect = m_LaneGaps.GetBoundingRect();

        // Make sure that the bounding rectangle is wholly within the initial AOI
        boundingRect.IntersectRect(m_AOI, boundingRect);
        return boundingRect;
    }

    public int GetLaneXPosition(int LaneIndex, int yPosition)
    {
        return m_LaneGaps.GetLaneXPosition(LaneIndex, yPosition);
    }

    // Side trough detection

    public void CheckSides()
    {
        int NoOfGaps = m_LaneGaps.GetNoOfGaps();
        if ((NoOfGaps <= 0) || (m_pImageTransform == null))
        {
            return;
        }

        // Outermost gaps measured at half the AOI height; they decide whether either side has room
        // for another lane.
        int x_Left = m_LaneGaps.GetGapAtIndex(0).GetPosition(m_AOI.Height() / 2).x;
        int x_Right = m_LaneGaps.GetGapAtIndex(NoOfGaps - 1).GetPosition(m_AOI.Height() / 2).x;
        int laneSpacing = m_LaneGaps.GetTypicalSpacing(true);

        int OffsetL = x_Left - m_AOI.left;
        int OffsetR = m_AOI.right - x_Right;
        // If neither margin is as wide as one lane spacing, nothing can be added.
        if ((OffsetL < laneSpacing) && (OffsetR < laneSpacing))
        {
            return;
        }

        // Get amplitude drift over signal curve mid height
        double cmax = 0;
        double cmin = double.MaxValue;
        int LW = 0;
        int RW = 0;
        double Val_L = 0;
        double Val_R = 0;
        
        // The first gap's ValR and the last gap's ValL are kept as edge values. The other ValR and
        // ValL readings set the min and max range those edge values are tested against.
        for(int i = 0 ; i < NoOfGaps ; i++)
        {
            int xGap = m_LaneGaps.GetGapAtIndex(i).GetPosition(m_AOI.Height() / 2).x;
            int xPosition = xGap - m_AOI.left;

            m_pImageTransform.GetTroughDetails(3, xPosition, out int width, out double ValR, out int width1, out double ValL);

            if (i != 0)
            {
                   cmax = Math.Max(cmax, ValR);
                   cmin = Math.Min(cmin, ValR);
            }
            else
            {
                LW= xPosition - width;
                Val_L = ValR;
            }

            if (i != (NoOfGaps - 1))
            {
                cmax = Math.Max(cmax, ValL);
                cmin = Math.Min(cmin, ValL);
            }
            else
            {
                RW = width1 - xPosition;
                Val_R = ValL;
            }
        }

        // Widens the range by a tenth on each side: cmin 20 and cmax 70 give 15 to 75.
        double difval = cmax - cmin;
        double cmax1 = cmax + (difval / 10);
        double cmin1 = cmin - (difval / 10);

        // A left gap is added one spacing outside the first gap only when the margin allows, LW is
        // under one spacing and the edge value lies within the widened range.
        if ((OffsetL >= laneSpacing) && (LW < laneSpacing) && (Val_L < cmax1) && (Val_L > cmin1))
        {
            CPoint xy;
            xy.x = x_Left - laneSpacing;
            xy.y = m_AOI.top;
            double v;
            m_pImageTransform.GetValue(3, xy.x, out v, true);
            CLaneGap pLaneGap = new CLaneGap(xy, m_AOI.Height(), m_AOI, v);
            pLaneGap.SetConfidence(0);
            // Added at the start with confidence 0, so index 0 stays the leftmost gap.
            m_LaneGaps.AddGapToStart(pLaneGap);
        }

        // Mirrors the left-side test using RW, Val_R and the right margin, adding at the end.
        if ((OffsetR >= laneSpacing) && (RW < laneSpacing) && (Val_R < cmax1) && (Val_R > cmin1))
        {
            CPoint xy;
            xy.x = x_Right + laneSpacing;
            xy.y = m_AOI.top;
            double v;
            m_pImageTransform.GetValue(3, xy.x, out v, true);
            CLaneGap pLaneGap = new CLaneGap(xy, m_AOI.Height(), m_AOI, v);
            pLaneGap.SetConfidence(0);
            m_LaneGaps.AddGapToEnd(pLaneGap);
        }
    }

    // Identify the mean gap signal type - lighter or darker

    public void DetermineInversion()
    {
        int NoOfGaps = m_LaneGaps.GetNoOfGaps();
        if ((NoOfGaps < 1) || (m_pImageTransform == null))
        {
            return;
        }

        int darker = 0;
        int lighter = 0;
        int unknown = 0;

        // Each gap votes by the inversion reading at its mid-length column: -1, 0 or 1.
        for (int i = 0; i < NoOfGaps; i++)
        {
            CLaneGap pLaneGap = m_LaneGaps.GetGapAtIndex(i);
            int xy = pLaneGap.GetLength() / 2;
            int xPosition = pLaneGap.GetPosition(xy).x;
            int Inversion = m_pImageTransform.GetPeakInversion(xPosition - m_AOI.left);

            switch (Inversion)
            {
                case -1:
                    darker++;
                    break;

                case 0:
                    unknown++;
                    break;

                case 1:
                    lighter++;
                    break;
            }
        }

        // Unknown wins only with strictly more votes than each other kind. Otherwise more 1 votes
        // than -1 votes gives GAPS_DARKER, and any other result, ties included, gives
        // GAPS_LIGHTER.
        if ((unknown > darker) && (unknown > lighter))
        {
            m_Inversion = eGapType.GAPS_UNKNOWN;
        }
        else
        {
            if (lighter > darker)
            {
                m_Inversion = eGapType.GAPS_DARKER;
            }
            else
            {
                m_Inversion = eGapType.GAPS_LIGHTER;
            }
        }
    }

    public int GetLaneCount()
    {
        // These getters report from m_LaneGaps, so they reflect whichever gaps the last refinement
        // step left.
        return m_LaneGaps.GetNoOfLanes();
    }

    public int GetLaneWidth()
    {
        // Uses GetTypicalSpacing(false), while CalculateDataQuality and CheckSides pass true.
        return m_LaneGaps.GetTypicalSpacing(false);
    }

    public int GetGapWidth()
    {
        return m_LaneGaps.GetGapWidth();
    }

    public eGapType GetInversion()
    {
        return m_Inversion;
    }

    public int GetFitType(int LaneIndex)
    {
        return m_LaneGaps.GetFitType(LaneIndex);
    }

    internal double[] PortArray()
    {
        // Returns an empty array whatever the detector's state.
        return Array.Empty<double>();
    }
}
}
