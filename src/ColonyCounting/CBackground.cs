namespace CALTADEX.Port.ColonyCounting;

/// <summary>
/// Manual background: a user-marked rectangle whose mean calibrated value becomes every spot's
/// background level. Right and bottom are one past the last pixel.
/// </summary>
public class CBackground {
    protected CRect m_rectBackground;

    // Calculated things
    public float m_dAverageRawBackground;
    protected bool m_bDefined;

    public CBackground() {
        m_rectBackground = CRect.r(0, 0, 0, 0);
        m_dAverageRawBackground = 0;
        m_bDefined = false;
    }

    public CBackground(CRect rectBackground) {
        m_rectBackground = rectBackground;
        m_dAverageRawBackground = 0;
        m_bDefined = false;
    }

    //
    // Background Accessors/Mutators
    //
    public CRect GetBackgroundRect() {
        return m_rectBackground;
    }

    /// <summary>
    /// The rectangle shrinks by one on the left and top only, so a click on those edges does not
    /// count as inside.
    /// </summary>
    public bool IsPointInsideRect(CPoint pt) {
        CRect rectInside = m_rectBackground;

        // add a small fudge factor incase this was a right click instead of a left
        rectInside.DeflateRect(1, 1, 0, 0);

        return (rectInside.PtInRect(pt) == true);
    }
    public bool IsDefined() { return m_bDefined; }

    /// <summary>
    /// Averages the rectangle while subtracting the pixels of spots that overlap it. Returns true
    /// even when every pixel belongs to a spot, but then IsDefined stays false.
    /// </summary>
    public bool DoAverageRawValueInRectExcludingSpots(CColonyGel pGel) {
        m_dAverageRawBackground = 0;
        m_bDefined = false;

        if (m_rectBackground.IsRectEmpty() == true)
            return false;

        int nRectWidth = m_rectBackground.Width();
        int nRectHeight = m_rectBackground.Height();

        if (nRectWidth <= 0 || nRectHeight <= 0)
            return false;

        // Starts as the full rectangle area; one is subtracted for every spot pixel removed below.
        int nTotalPiels = nRectWidth * nRectHeight;

        CPoint ptTopLeft = CPoint.pt(m_rectBackground.left, m_rectBackground.top);
        CPoint ptBottomRight = CPoint.pt(m_rectBackground.right - 1, m_rectBackground.bottom - 1);

        // get the imaging object
        CTiff pTiff = pGel.GetTiff();

        double dValue, dTotalValue;

        dTotalValue = pTiff.GetCalibratedTotalPixelValue(ptTopLeft, ptBottomRight, out dValue);
        uint[]? pPixelArray = pTiff.GetSimplePixelValues(m_rectBackground);

        // adjust the calculations for the spots that are inside the rectangle
        foreach (CSpotBase pSpot in pGel.GetSpotsInGel()) {
            // Runs once; the do/while only gives the body a block that break could leave.
            do {
                // binary image bounding rectangle is NOT pt past the end of the pixels (note excluding right and bottom)
                // i stole the intersection check from CRect::IntersectRect and applied it to the binary image bounding rect
                // since the coding there is terse if you don't understand intersection speak
                if (pSpot.m_BinaryImage.m_BoundingRectangle.top < m_rectBackground.bottom &&
                    pSpot.m_BinaryImage.m_BoundingRectangle.bottom >= m_rectBackground.top &&
                    pSpot.m_BinaryImage.m_BoundingRectangle.left < m_rectBackground.right &&
                    pSpot.m_BinaryImage.m_BoundingRectangle.right >= m_rectBackground.left) {
                    // good this spot is in us, need to go through the chords
                    // binary image chord start point is pt in rectangle
                    foreach (CChord chord in pSpot.m_BinaryImage.m_SpotChords) {
                        // spot chord start point is NOT pt past the end of the pixels (note excluding right and bottom)
                        if (chord.m_StartPoint.y >= m_rectBackground.top && chord.m_StartPoint.y < m_rectBackground.bottom) {
                            int nSharedChordStartX = Math.Max(chord.m_StartPoint.x, m_rectBackground.left);
                            int nSharedChordEndX = Math.Min(chord.m_StartPoint.x + chord.m_ChordLength - 1, m_rectBackground.right - 1);

                            // m_rectBackground.TopLeft() is pt inside rect, m_rectBackground.BottomRight() is NOT pt inside rect
                            // m_rectBackground.top and m_rectBackground.left are pt inside rect
                            int nInsideWidth = nSharedChordEndX - nSharedChordStartX + 1;
                            // GetSimplePixelValues reads Width() + 1 columns a row, so the row
                            // offset is multiplied by that, like the matching index in
                            // CBackgroundSubtractionObject.
                            int nPixelArrayPosition = (chord.m_StartPoint.y - m_rectBackground.top) * (nRectWidth + 1) + nSharedChordStartX - m_rectBackground.left;

                            for (int i = nPixelArrayPosition; i < nPixelArrayPosition + nInsideWidth; i++) {
                                uint nPixel = pPixelArray[i];
                                dTotalValue -= pTiff.GetCalibratedValue(nPixel);
                                nTotalPiels -= 1;
                            }
                        }   // end if the chord is inside the rectangle
                    }   // end foreach chord
                }   // end if the binary bounding rect is in the rect
                // i'm counting on C laziness so the rest of these don't execute if the first part fails
            } while (false);
        }   // end foreach spot

        // Averaging happens only when pixels remain, so an all-spot rectangle never divides by
        // zero.
        if (nTotalPiels > 0) {
            m_bDefined = true;
            m_dAverageRawBackground = (float)(dTotalValue / nTotalPiels);
        }

        return true;
    }

    public double GetAverageRawBackground() { return m_dAverageRawBackground; }
    /// <summary>
    /// Plain average over the rectangle without excluding spots. The corner is pulled in by one
    /// because the total call takes inclusive corners; a 10x10 rectangle at (0,0) sums
    /// (0,0)..(9,9), which is 100 pixels.
    /// </summary>
    public bool ComputeAverageRawValueInRect(CColonyGel pGel) {
        m_dAverageRawBackground = 0;
        m_bDefined = false;

        if (m_rectBackground.IsRectEmpty() == true)
            return false;

        int nRectWidth = m_rectBackground.Width();
        int nRectHeight = m_rectBackground.Height();

        if (nRectWidth <= 0 || nRectHeight <= 0)
            return false;

        int nTotalPiels = nRectWidth * nRectHeight;

        CPoint ptTopLeft = m_rectBackground.TopLeft;
        CPoint ptBottomRight = m_rectBackground.BottomRight;

        // To accommodate the "NOT" pixel convention the bottom right corner is pulled in by one pixel.
        ptBottomRight -= CPoint.pt(1, 1);

        double dValue, dTotalValue, dNonCalValue;

        // get the imaging object
        CTiff pTiff = pGel.GetTiff();
        dTotalValue = pTiff.GetCalibratedTotalPixelValue(ptTopLeft, ptBottomRight, out dNonCalValue);
        if (nTotalPiels > 0) {
            m_bDefined = true;
            m_dAverageRawBackground = (float)(dTotalValue / nTotalPiels);
        }
        return true;
    }

    /// <summary>
    /// Copies the manual average into every spot and recalculates gel totals. Fails when there are
    /// no spots or the average is undefined.
    /// </summary>
    public static int ComputeRawManBackgroundForSpots(CColonyGel pGel) {
        // assume operator error
        int nRetVal = CAnalysisObject.FAILURE;

        CBackground pBackground = pGel.m_pBackground;

        // make sure there's spots in the gel
        List<CSpotBase> pSpotArray = pGel.GetSpotsInGel();
        if (pSpotArray == null || pSpotArray.Count == 0 || pBackground.IsDefined() == false)
            return nRetVal;

        bool bSuccess = true;

        // get the imaging object, unused in full function
        CTiff pTiff = pGel.GetTiff();

        // The cast assumes every spot in the gel is a CColonySpot.
        foreach (CSpotBase pSpot in pSpotArray) {
            ((CColonySpot)pSpot).SetRawBackgroundLevel(pBackground.m_dAverageRawBackground);
            ((CColonySpot)pSpot).ComputeRawBackground(pGel);
        }

        if (bSuccess == true)
            nRetVal = CAnalysisObject.OKAY;
        else {
            pGel.ClearBackground(false);
            nRetVal = CAnalysisObject.USER_ABORTED;
        }

        // let the spots in the gel know that their values have changed
        pGel.RecalculateSpotMeasurements();
        return nRetVal;
    }
}
