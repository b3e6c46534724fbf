/*
 * Computes and holds a background curve with one value per row of a lane's intensity profile,
 * which it reads through the owning CChannelLane. Several methods fill m_pBackground: a rolling
 * disc, a rubberband, valley-to-valley, an image rectangle average, an image stripe, and a manual
 * polyline. Most of them clip the result so it never rises above the profile. The manual polyline
 * runs through editable base points, which are moved, added, deleted and hit-tested against
 * tolerances that scale with the profile maximum. The background array must be set with at least
 * lane-height entries before any Calculate method runs, and the lane must be set, which the
 * parameterless constructor does not do.
 */
using System;

namespace CALTADEX.Port.D;

internal class CLaneBackground
{
    public const int NONE = 0;

    public const int ROLLING_DISC = 1;

    public const int VALLEY_TO_VALLEY = 2;

    public const int MINIMUM_PROFILE = 3;

    public const int LANE_EDGE_SUBTRACT = 4;

    public const int MANUAL = 5;

    public const int IMAGE_RECTANGLE = 6;

    public const int IMAGE_STRIPE = 7;

    public const int RUBBERBAND = 8;

    public const int NOT_CALCULATED = 9;

    /// <summary>
    /// Owning lane; supplies the lane height and the profile values. It stays null after the
    /// parameterless constructor, so every method that reads the lane height throws until it is
    /// set.
    /// </summary>
    private CChannelLane m_pChannel;

    /// <summary>
    /// Holds one of the constants above; it starts at NOT_CALCULATED (9).
    /// </summary>
    private int m_nBackgroundType;

    private int m_nRollingBallRadius;

    private int m_nValleySlope;

    /// <summary>
    /// Control points of the manual baseline. Input is a pixel row along the lane and Output is the
    /// background value there; CalculateManualBackground skips any point whose Input is -1.
    /// </summary>
    private CTypedPtrArray<CalibPt> m_ManBasePts = new CTypedPtrArray<CalibPt>();

    private CRect backRect;

    /// <summary>
    /// Holds one value per profile row. When it is null the indexer returns 0 and
    /// SetBackgroundArrayToValue does nothing.
    /// </summary>
    private double[] m_pBackground;

    public int GetBackgroundType()
    {
        return m_nBackgroundType;
    }

    public int GetRollingBallRadius()
    {
        return m_nRollingBallRadius;
    }

    public int GetValleySlope()
    {
        return m_nValleySlope;
    }

    public void SetRollingBallRadius(int nRollingBallRadius)
    {
        m_nRollingBallRadius = nRollingBallRadius;
    }

    public void SetValleySlope(int nValleySlope)
    {
        m_nValleySlope = nValleySlope;
    }

    /// <summary>
    /// Starts with four base points and marks the middle two with Input -1.
    /// CalculateManualBackground therefore draws a single line from point 0 to point 3 until real
    /// points are set.
    /// </summary>
    public CLaneBackground()
    {
        m_pChannel = null;
        m_nBackgroundType = 9;
        m_nRollingBallRadius = 0;
        m_nValleySlope = 0;
        m_pBackground = null;
        for (int i = 0; i < 4; i++)
        {
            CalibPt newElement = new CalibPt();
            m_ManBasePts.Add(newElement);
        }
        m_ManBasePts[1].SetInput(-1f);
        m_ManBasePts[2].SetInput(-1f);
    }

    public CLaneBackground(CChannelLane pContainingChannel)
    {
        m_pChannel = pContainingChannel;
        m_nBackgroundType = 9;
        m_nRollingBallRadius = 0;
        m_nValleySlope = 0;
        m_pBackground = null;
        for (int i = 0; i < 4; i++)
        {
            CalibPt newElement = new CalibPt();
            m_ManBasePts.Add(newElement);
        }
        m_ManBasePts[1].SetInput(-1f);
        m_ManBasePts[2].SetInput(-1f);
    }

    /// <summary>
    /// Returns the disc radius for type 1, the valley slope for type 2, and -1 for any other type.
    /// </summary>
    public int GetParam(int nBackgroundType)
    {
        int result = -1;
        switch (nBackgroundType)
        {
            case 1:
                result = m_nRollingBallRadius;
                break;
            case 2:
                result = m_nValleySlope;
                break;
        }
        return result;
    }

    /// <summary>
    /// Returns true for MANUAL, NONE and NOT_CALCULATED. SetManBasePoints relies on this to leave
    /// the user's base points untouched for these types.
    /// </summary>
    public bool IsBackgroundTypeManual()
    {
        bool result = false;
        if (m_nBackgroundType == 5 || m_nBackgroundType == 0 || m_nBackgroundType == 9)
        {
            result = true;
        }
        return result;
    }

    /// <summary>
    /// nParam is stored only for the rolling-disc and valley-to-valley types; any other type leaves
    /// both stored parameters unchanged.
    /// </summary>
    public void SetBackgroundType(int nBackgroundType, int nParam = 0)
    {
        m_nBackgroundType = nBackgroundType;
        switch (nBackgroundType)
        {
            case 1:
                m_nRollingBallRadius = nParam;
                break;
            case 2:
                m_nValleySlope = nParam;
                break;
        }
    }

    /// <summary>
    /// Keeps the caller's array reference, so later Calculate methods write straight into the
    /// caller's array.
    /// </summary>
    public void SetBackgroundArray(double[] pBackground)
    {
        m_pBackground = pBackground;
    }

    /// <summary>
    /// Writes the first lane-height entries, so the array must be at least that long.
    /// </summary>
    public void SetBackgroundArrayToValue(double nValue)
    {
        int laneHeight = m_pChannel.GetLaneHeight();
        if (m_pBackground != null)
        {
            for (int i = 0; i < laneHeight; i++)
            {
                m_pBackground[i] = nValue;
            }
        }
    }

    public void ClearBackground()
    {
        SetBackgroundArrayToValue(0.0);
    }

    public double this[int nIndex]
    {
        get
        {
            double result = 0.0;
            if (m_pBackground != null)
            {
                result = m_pBackground[nIndex];
            }
            return result;
        }
    }

    public void CopyBackgroundArray(CLaneBackground pBackground)
    {
        int laneHeight = m_pChannel.GetLaneHeight();
        Alloc.memcpy(m_pBackground, pBackground.m_pBackground, laneHeight);
    }

    public void GetCopyOfBackgroundArray(double[] pBackground, int nStartPoint, int nNewHeight)
    {
        Alloc.memcpy(pBackground, 0, m_pBackground, nStartPoint, nNewHeight);
    }

    /// <summary>
    /// Builds an upper envelope of disc caps that fit under the profile, clips it to the profile,
    /// and then replaces each stretch between rows where the envelope touches the profile with a
    /// straight chord.
    /// </summary>
    public void CalculateRollingDiscBackground(int nRadius, double nScaleFactor)
    {
        double dSlope = 0.0;
        double dIntercept = 0.0;
        int nStart = -1;
        int nEnd = -1;
        int laneHeight = m_pChannel.GetLaneHeight();
        // Starting from zero means the Math.Max below can only raise values; a row where every
        // disc top is negative stays at 0.
        ClearBackground();
        double[] discHeights = new double[nRadius + 1];
        for (int i = 0; i <= nRadius; i++)
        {
            // discHeights[d] is the cap height at distance d from the centre, sqrt(r² − d²) ×
            // scale. For example, r = 2 and scale 1 give [2, 1.73, 0].
            discHeights[nRadius - i] = Math.Sqrt(nRadius * nRadius - (nRadius - i) * (nRadius - i)) * nScaleFactor;
        }
        for (int j = 0; j < laneHeight; j++)
        {
            double dMin = double.MaxValue;
            int nLast = Math.Min(laneHeight - 1, j + nRadius);
            for (int k = Math.Max(0, j - nRadius); k <= nLast; k++)
            {
                // dMin is the highest disc base that keeps the whole cap at or under the profile
                // within the window around row j.
                double dDiff = (double)m_pChannel.GetProfilePoint(k) - discHeights[Math.Abs(j - k)];
                dMin = Math.Min(dMin, dDiff);
            }
            for (int l = Math.Max(0, j - nRadius); l <= nLast; l++)
            {
                m_pBackground[l] = Math.Max(m_pBackground[l], dMin + discHeights[Math.Abs(j - l)]);
            }
        }
        // Clips the envelope so the exact-match test below can find the contact rows.
        ResetBackground(laneHeight);
        nStart = -1;
        nEnd = -1;
        for (int m = 0; m < laneHeight; m++)
        {
            if (!CVCurveFit.FLOATS_EQUAL(m_pBackground[m], m_pChannel.GetProfilePoint(m)))
            {
                continue;
            }
            if (nStart == -1)
            {
                nStart = m;
            }
            else
            {
                nEnd = m;
                double profilePoint = m_pChannel.GetProfilePoint(nStart);
                double profilePoint2 = m_pChannel.GetProfilePoint(nEnd);
                // Example: contact rows 10 (profile 4) and 20 (profile 9) give slope 0.5 and
                // intercept −1, so row 15 becomes 6.5. Rows before the first contact and after the
                // last keep their envelope values.
                dSlope = (profilePoint2 - profilePoint) / (nEnd - nStart);
                dIntercept = profilePoint2 - dSlope * nEnd;
                for (int n = nStart; n < nEnd; n++)
                {
                    double profilePoint3 = m_pChannel.GetProfilePoint(n);
                    m_pBackground[n] = dSlope * n + dIntercept;
                    if (m_pBackground[n] > profilePoint3)
                    {
                        m_pBackground[n] = profilePoint3;
                    }
                }
                nStart = nEnd;
            }
        }
    }

    /// <summary>
    /// Runs two passes from the lane ends toward nMinProfileIndex. Each pass keeps an anchor row
    /// and compares, for each row, the slope from the anchor to the minimum with the slope from
    /// that row to the minimum. When a row dips below the anchor-to-minimum line and the slope then
    /// rises, the previous row becomes the new anchor and the segment behind it is filled with a
    /// straight line.
    /// </summary>
    public void CalculateRubberbandBackground(int nMinProfileIndex)
    {
        double dSlopeToMin = 0.0;
        double dSegmentSlope = 0.0;
        double dPointSlope = 0.0;
        double dPrevSlope = 0.0;
        double dIntercept = 0.0;
        int laneHeight = m_pChannel.GetLaneHeight();
        double profilePoint = m_pChannel.GetProfilePoint(nMinProfileIndex);
        double profilePoint2 = m_pChannel.GetProfilePoint(0);
        long nAnchor = 0L;
        bool bBelowLine = false;
        for (int i = 1; i < nMinProfileIndex + 1; i++)
        {
            double profilePoint3 = m_pChannel.GetProfilePoint(i);
            if (nMinProfileIndex == i)
            {
                // Reaching the minimum closes the left side with a line from the current anchor
                // through the minimum row, inclusive.
                dSegmentSlope = (profilePoint2 - profilePoint3) / (nAnchor - i);
                dIntercept = profilePoint2 - dSegmentSlope * nAnchor;
                for (long n = nAnchor; n < i + 1; n++)
                {
                    m_pBackground[n] = dSegmentSlope * n + dIntercept;
                }
                break;
            }
            dSlopeToMin = (profilePoint2 - profilePoint) / (nMinProfileIndex - nAnchor);
            if (i == 1)
            {
                dPrevSlope = dSlopeToMin;
            }
            dPointSlope = (profilePoint3 - profilePoint) / (nMinProfileIndex - i);
            if (dSlopeToMin > dPointSlope)
            {
                bBelowLine = true;
            }
            if (dPointSlope > dPrevSlope && bBelowLine)
            {
                double profilePoint4 = m_pChannel.GetProfilePoint(i - 1);
                // This line runs from the anchor to row i−1. Rows up to i−2 are filled here, and
                // row i−1 is filled later as the start of the next segment.
                dSegmentSlope = (profilePoint2 - profilePoint4) / (nAnchor - i + 1);
                dIntercept = profilePoint2 - dSegmentSlope * nAnchor;
                for (long n = nAnchor; n < i - 1; n++)
                {
                    m_pBackground[n] = dSegmentSlope * n + dIntercept;
                }
                nAnchor = i - 1;
                profilePoint2 = profilePoint4;
                bBelowLine = false;
            }
            dPrevSlope = dPointSlope;
        }

        // Mirrors the left pass, walking from the last row down to the minimum.
        profilePoint2 = m_pChannel.GetProfilePoint(laneHeight - 1);
        nAnchor = laneHeight - 1;
        bBelowLine = false;
        for (int j = laneHeight - 2; j > nMinProfileIndex - 1; j--)
        {
            double profilePoint5 = m_pChannel.GetProfilePoint(j);
            if (nMinProfileIndex == j)
            {
                dSegmentSlope = (profilePoint2 - profilePoint5) / (nAnchor - j);
                dIntercept = profilePoint2 - dSegmentSlope * nAnchor;
                for (long n = nAnchor; n > j - 1; n--)
                {
                    m_pBackground[n] = dSegmentSlope * n + dIntercept;
                }
                break;
            }
            dSlopeToMin = (profilePoint2 - profilePoint) / (nAnchor - nMinProfileIndex);
            if (j == laneHeight - 2)
            {
                dPrevSlope = dSlopeToMin;
            }
            dPointSlope = (profilePoint5 - profilePoint) / (j - nMinProfileIndex);
            if (dSlopeToMin > dPointSlope)
            {
                bBelowLine = true;
            }
            if (dPointSlope > dPrevSlope && bBelowLine)
            {
                double profilePoint6 = m_pChannel.GetProfilePoint(j + 1);
                dSegmentSlope = (profilePoint2 - profilePoint6) / (nAnchor - j - 1);
                dIntercept = profilePoint2 - dSegmentSlope * nAnchor;
                for (long n = nAnchor; n > j + 1; n--)
                {
                    m_pBackground[n] = dSegmentSlope * n + dIntercept;
                }
                nAnchor = j + 1;
                profilePoint2 = profilePoint6;
                bBelowLine = false;
            }
            dPrevSlope = dPointSlope;
        }

        // Clips the joined segments to the profile, since a chord can cross above intermediate
        // rows.
        ResetBackground(laneHeight);
    }

    /// <summary>
    /// Each row becomes the lower of the profile and the rectangle average. For example, an average
    /// of 12 with a profile of 30 gives 12, and with a profile of 8 gives 8.
    /// </summary>
    public void CalculateImageRectBackground(CRect back_rect, float nAvValue)
    {
        backRect = back_rect;
        int laneHeight = m_pChannel.GetLaneHeight();
        for (int i = 0; i < laneHeight; i++)
        {
            double profilePoint = m_pChannel.GetProfilePoint(i);
            if (nAvValue > profilePoint)
            {
                m_pBackground[i] = profilePoint;
            }
            else
            {
                m_pBackground[i] = nAvValue;
            }
        }
        // Volumes are recalculated and the type is set before the base points are resampled, so
        // both follow the new curve.
        m_pChannel.m_pLane.CalcVolumes(bBackNetVol: true);
        SetBackgroundType(6);
        SetManBasePoints();
    }

    /// <summary>
    /// Interpolates linearly between each base point and the next one whose Input is not -1,
    /// clipped to the range 0 to the profile. For example, points (0, 5) and (30, 20) give slope
    /// 0.5 and intercept 5, so row 10 is 10.
    /// </summary>
    public void CalculateManualBackground()
    {
        int next;
        for (int i = 0; i < m_ManBasePts.GetSize() - 1; i = next)
        {
            next = i + 1;
            CalibPt calibPt = m_ManBasePts[next];
            while (calibPt.GetInput() == -1f)
            {
                next++;
                calibPt = m_ManBasePts[next];
            }
            float input = m_ManBasePts[i].GetInput();
            float output = m_ManBasePts[i].GetOutput();
            float input2 = calibPt.GetInput();
            float output2 = calibPt.GetOutput();
            float slope = (output - output2) / (input - input2);
            float intercept = output - slope * input;
            // The inclusive bound writes a shared row twice; the later segment's value is the one
            // kept.
            for (int j = (int)input; j <= (int)input2; j++)
            {
                double profilePoint = m_pChannel.GetProfilePoint(j);
                m_pBackground[j] = slope * j + intercept;
                if (m_pBackground[j] > profilePoint)
                {
                    m_pBackground[j] = profilePoint;
                }
                if (m_pBackground[j] < 0.0)
                {
                    m_pBackground[j] = 0.0;
                }
            }
        }
        // Volumes are recalculated before the type changes to MANUAL. SetManBasePoints is not
        // called, so the user's points are kept.
        m_pChannel.m_pLane.CalcVolumes(bBackNetVol: true);
        SetBackgroundType(5);
    }

    /// <summary>
    /// Takes the caller's array as the background, clips it to the profile, and then resamples the
    /// base points from it. The type must be set before SetManBasePoints, which does nothing for
    /// manual types.
    /// </summary>
    public void CalculateImageStripeBackground(CRect back_rect, double[] pBackground)
    {
        backRect = back_rect;
        SetBackgroundArray(pBackground);
        ResetBackground(m_pChannel.GetLaneHeight());
        SetBackgroundType(7);
        SetManBasePoints();
    }

    /// <summary>
    /// Rows before the first acceptable edge and rows from the last edge onward copy the profile;
    /// each stretch between consecutive edges becomes a straight line. With no edges, every row
    /// copies the profile.
    /// </summary>
    public void CalculateValleyToValleyBackground(bool[] pIsAcceptableBackgroundEdge)
    {
        int laneHeight = m_pChannel.GetLaneHeight();
        int nStart = 0;
        int i = 0;
        for (i = 0; i < laneHeight && !pIsAcceptableBackgroundEdge[i]; i++)
        {
            m_pBackground[i] = m_pChannel.GetProfilePoint(i);
        }
        int nEnd = i;
        bool bFound;
        do
        {
            nStart = nEnd;
            i = nStart + 1;
            while (i < laneHeight && !pIsAcceptableBackgroundEdge[i])
            {
                i++;
            }
            bFound = i < laneHeight;
            if (bFound)
            {
                nEnd = i;
                // Example: edges 3 (profile 10) and 7 (profile 2) give slope −2, so row 5 becomes
                // 6.
                float fSlope = (float)(m_pChannel.GetProfilePoint(nStart) - m_pChannel.GetProfilePoint(nEnd)) / (nStart - nEnd);
                for (i = nStart; i < nEnd; i++)
                {
                    m_pBackground[i] = m_pChannel.GetProfilePoint(nStart) + (i - nStart) * fSlope;
                }
            }
        }
        while (bFound);
        for (i = nStart; i < laneHeight; i++)
        {
            m_pBackground[i] = m_pChannel.GetProfilePoint(i);
        }
    }

    /// <summary>
    /// Clamps the first nHeight rows so the background never exceeds the profile.
    /// </summary>
    public void ResetBackground(int nHeight)
    {
        for (int i = 0; i < nHeight; i++)
        {
            if (m_pBackground[i] > m_pChannel.GetProfilePoint(i))
            {
                m_pBackground[i] = m_pChannel.GetProfilePoint(i);
            }
        }
    }

    public int GetNumOfBackPoints()
    {
        return m_ManBasePts.GetSize();
    }

    /// <summary>
    /// Replaces the base points with four flat points at nMinVal, spread evenly along the lane. For
    /// example, a height of 90 puts them at rows 0, 30, 60 and 89.
    /// </summary>
    public void InitManBasePoints(double nMinVal)
    {
        int laneHeight = m_pChannel.GetLaneHeight();
        CreateManBasePoints(4);
        m_ManBasePts[0].SetOutput((float)nMinVal);
        m_ManBasePts[0].SetInput(0f);
        m_ManBasePts[1].SetOutput((float)nMinVal);
        m_ManBasePts[1].SetInput(laneHeight / 3);
        m_ManBasePts[2].SetOutput((float)nMinVal);
        m_ManBasePts[2].SetInput(2 * laneHeight / 3);
        m_ManBasePts[3].SetOutput((float)nMinVal);
        m_ManBasePts[3].SetInput(laneHeight - 1);
    }

    /// <summary>
    /// Replaces all base points with nNumManBasePoints default points.
    /// </summary>
    public void CreateManBasePoints(int nNumManBasePoints)
    {
        m_ManBasePts.RemoveAll();
        for (int i = 0; i < nNumManBasePoints; i++)
        {
            CalibPt newElement = new CalibPt();
            m_ManBasePts.Add(newElement);
        }
    }

    /// <summary>
    /// For computed types only, rebuilds four base points that sample the current background at
    /// rows 0, h/3, 2h/3 and h−1, so the user can start editing from the computed curve.
    /// </summary>
    public void SetManBasePoints()
    {
        if (!IsBackgroundTypeManual())
        {
            int laneHeight = m_pChannel.GetLaneHeight();
            m_ManBasePts.RemoveAll();
            for (int i = 0; i < 4; i++)
            {
                CalibPt newElement = new CalibPt();
                m_ManBasePts.Add(newElement);
            }
            m_ManBasePts[0].SetOutput((float)m_pBackground[0]);
            m_ManBasePts[0].SetInput(0f);
            m_ManBasePts[1].SetOutput((float)m_pBackground[laneHeight / 3]);
            m_ManBasePts[1].SetInput(laneHeight / 3);
            m_ManBasePts[2].SetOutput((float)m_pBackground[2 * laneHeight / 3]);
            m_ManBasePts[2].SetInput(2 * laneHeight / 3);
            m_ManBasePts[3].SetOutput((float)m_pBackground[laneHeight - 1]);
            m_ManBasePts[3].SetInput(laneHeight - 1);
        }
    }

    /// <summary>
    /// Clamps the new value to the profile minimum. End points move only vertically. An interior
    /// point's row is kept at least 2 rows inside its neighbours, so neighbours at 10 and 40 allow
    /// rows 12 to 38, and a requested row of 5 becomes 12.
    /// </summary>
    public void MoveManBasePoint(int nPixelPos, double nYValue, int nHandle)
    {
        int laneHeight = m_pChannel.GetLaneHeight();
        if (nHandle < 0 || nHandle > m_ManBasePts.GetSize() - 1)
        {
            return;
        }
        double dMin = double.MaxValue;
        for (int i = 0; i < laneHeight; i++)
        {
            double profilePoint = m_pChannel.GetProfilePoint(i);
            if (profilePoint < dMin)
            {
                dMin = profilePoint;
            }
        }
        if (nYValue < dMin)
        {
            nYValue = dMin;
        }
        if (nHandle == 0 || nHandle == m_ManBasePts.GetSize() - 1)
        {
            m_ManBasePts[nHandle].SetOutput((float)nYValue);
            return;
        }
        int nLower = (int)(m_ManBasePts[nHandle - 1].GetInput() + 2f);
        int nUpper = (int)(m_ManBasePts[nHandle + 1].GetInput() - 2f);
        // When the window is 4 or narrower it is widened to 4. For example, neighbours at 10 and
        // 16 give 12 to 16.
        if (nUpper - nLower <= 4)
        {
            nUpper = nLower + 4;
        }
        if (nPixelPos < nLower)
        {
            nPixelPos = nLower;
        }
        if (nPixelPos > nUpper)
        {
            nPixelPos = nUpper;
        }
        m_ManBasePts[nHandle].SetInput(nPixelPos);
        m_ManBasePts[nHandle].SetOutput((float)nYValue);
    }

    /// <summary>
    /// Inserts a point between the two neighbours whose rows strictly enclose nPixelPos and returns
    /// its index. For example, points at 0, 30, 60 and 89 with a position of 45 give index 2. A
    /// position outside the points or on an existing row returns -1.
    /// </summary>
    public int AddManBasePoint(int nPixelPos, double nYValue)
    {
        int result = -1;
        for (int i = 0; i != -1 && i < m_ManBasePts.GetSize() - 1; i++)
        {
            if (m_ManBasePts[i].GetInput() < nPixelPos && m_ManBasePts[i + 1].GetInput() > nPixelPos)
            {
                result = i + 1;
            }
        }
        if (result == -1)
        {
            return -1;
        }
        CalibPt newElement = new CalibPt();
        m_ManBasePts.InsertAt(result, newElement);
        m_ManBasePts[result].SetInput(nPixelPos);
        m_ManBasePts[result].SetOutput((float)nYValue);
        return result;
    }

    public int DeleteManBasePoint(int nPixelPos, double nYValue)
    {
        // The value tolerance shrinks with the profile maximum: a maximum of 50 gives 5, and a
        // maximum of 5 gives 0.5.
        float fTolerance = 10f;
        int nProfileMaxIndex = 0;
        double maxProfile = m_pChannel.m_pProfile.GetMaxProfile(ref nProfileMaxIndex, false, true);
        if (maxProfile < 100.0)
        {
            fTolerance = 5f;
        }
        if (maxProfile < 10.0)
        {
            fTolerance = 0.5f;
        }
        if (maxProfile < 2.0)
        {
            fTolerance = 0.1f;
        }
        int nMinDistance = 5;
        int nFound = -1;
        // Picks the point horizontally closest within 5 rows and within the tolerance. The last
        // point is outside this loop, and the first is refused below, so both ends are never
        // removed.
        for (int i = 0; i != -1 && i < m_ManBasePts.GetSize() - 1; i++)
        {
            int nDistance = Math.Abs((int)m_ManBasePts[i].GetInput() - nPixelPos);
            float fDiff = (float)Math.Abs((double)m_ManBasePts[i].GetOutput() - nYValue);
            if (nDistance < nMinDistance && fDiff < fTolerance)
            {
                nMinDistance = Math.Abs((int)m_ManBasePts[i].GetInput() - nPixelPos);
                nFound = i;
            }
        }
        if (nFound == -1)
        {
            return -1;
        }
        if (nFound == 0)
        {
            return -1;
        }
        if (nFound == m_ManBasePts.GetSize() - 1)
        {
            return -1;
        }
        m_ManBasePts.RemoveAt(nFound);
        return -1;
    }

    /// <summary>
    /// Finds the segment that strictly contains nPixelPos and evaluates its line there. It returns
    /// that value when it lies within the proximity of nYValue, and -1 otherwise.
    /// </summary>
    public float FindBackgroundIntersectionPoint(int nPixelPos, double nYValue)
    {
        float result = -1f;
        float fProximity = CalculateProximity();
        int nSegment = -1;
        for (int i = 0; i != -1 && i < m_ManBasePts.GetSize() - 1; i++)
        {
            if (m_ManBasePts[i].GetInput() < nPixelPos && m_ManBasePts[i + 1].GetInput() > nPixelPos)
            {
                nSegment = i;
            }
        }
        if (nSegment == -1)
        {
            return -1f;
        }
        float fRise = (float)((double)m_ManBasePts[nSegment].GetOutput() - (double)m_ManBasePts[nSegment + 1].GetOutput());
        float input = m_ManBasePts[nSegment].GetInput();
        float input2 = m_ManBasePts[nSegment + 1].GetInput();
        float fSlope = fRise / (input - input2);
        float fIntercept = (float)((double)m_ManBasePts[nSegment].GetOutput() - (double)(fSlope * m_ManBasePts[nSegment].GetInput()));
        float fLineValue = fSlope * nPixelPos + fIntercept;
        if (Math.Abs(fLineValue - nYValue) < fProximity)
        {
            result = fLineValue;
        }
        return result;
    }

    public int FindNearestBackgroundPoint(int nPixelPos, double nYValue, double dZoomFactor)
    {
        float fProximity = CalculateProximity();
        // Converts 5 screen pixels into rows. For example, zoom 2 gives (2.5 + 0.5) → 3, and zoom
        // 20 gives 0, which is raised to 1.
        int nMaxDistance = (int)(5.0 / dZoomFactor + 0.5);
        if (nMaxDistance < 1)
        {
            nMaxDistance = 1;
        }
        int result = -1;
        for (int i = 0; i < m_ManBasePts.GetSize(); i++)
        {
            CalibPt calibPt = m_ManBasePts[i];
            if (calibPt != null && calibPt.GetInput() != -1f)
            {
                int nDistance = Math.Abs((int)calibPt.GetInput() - nPixelPos);
                float fDiff = Math.Abs((float)(calibPt.GetOutput() - nYValue));
                if (nDistance < nMaxDistance && fDiff < fProximity)
                {
                    // Shrinking the limit to each accepted distance makes the horizontally closest
                    // qualifying point win.
                    nMaxDistance = nDistance;
                    result = i;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The checks run in descending order, so the smallest band the maximum falls under wins; for
    /// example, a maximum of 750 gives 50. A maximum of 100000 or more keeps the initial 10.
    /// </summary>
    public float CalculateProximity()
    {
        float result = 10f;
        int nProfileMaxIndex = 0;
        double maxProfile = m_pChannel.m_pProfile.GetMaxProfile(ref nProfileMaxIndex, false, true);
        if (maxProfile < 100000.0)
        {
            result = 5000f;
        }
        if (maxProfile < 10000.0)
        {
            result = 500f;
        }
        if (maxProfile < 1000.0)
        {
            result = 50f;
        }
        if (maxProfile < 100.0)
        {
            result = 5f;
        }
        if (maxProfile < 10.0)
        {
            result = 0.5f;
        }
        if (maxProfile < 2.0)
        {
            result = 0.1f;
        }
        return result;
    }

    /// <summary>
    /// Replaces the background with a new array holding nNewHeight rows taken from nStartPoint
    /// onward.
    /// </summary>
    public void TrimBackground(int nStartPoint, int nNewHeight)
    {
        double[] newBackground = new double[nNewHeight];
        Alloc.memcpy(newBackground, 0, m_pBackground, nStartPoint, nNewHeight);
        SetBackgroundArray(newBackground);
    }

    /// <summary>
    /// Resets the base points to a flat line at the profile minimum and marks the type
    /// NOT_CALCULATED; the array values are left as they are.
    /// </summary>
    public void DeleteBackground()
    {
        int nProfileMinIndex = 0;
        InitManBasePoints(m_pChannel.m_pProfile.GetMinProfile(ref nProfileMinIndex, false));
        SetBackgroundType(9);
    }
}
