namespace CALTADEX.Port.ColonyCounting;

/// <summary>
/// Chooses between no, manual and modal background, and records the chosen mode on the gel so
/// automatic recalculation repeats it.
/// </summary>
public static class CBackgroundSubtractionObject {
    //
    // Public member functions
    //

    // compute background levels for a gaggle of spots
    public static int ComputeRawBackgroundForSpots(CColonyGel pGel, string BackgroundMode) {
        CBackground pBackground = null;
        if (pGel.GetBackgroundMode() == CColonyGel.SUBMODE_MANUAL_SUBTRACT && pGel.m_pBackground == null)
            return CAnalysisObject.FAILURE;

        List<CSpotBase> pSpotArray = pGel.GetSpotsInGel();
        if (pSpotArray.Count < 1)
            return CAnalysisObject.FAILURE;

        // get the imaging object, unused in partial function
        CTiff pTiff = pGel.GetTiff();

        bool bSuccess = true;

        // Mode strings must match exactly; any unrecognised string falls through to the per-spot
        // loop, which matches neither branch and ends with manual mode set.
        if (BackgroundMode == "No Background") {
            pGel.SetBackgroundMode(CColonyGel.SUBMODE_NO_SUBTRACT);  //This tells the auto-recalculator not to recalc again.
            pGel.ClearBackground(true);
            return CAnalysisObject.OKAY;
        }
        // On success the manual path returns here, skipping the final RecalculateSpotMeasurements;
        // the helper it calls has already done that.
        if (BackgroundMode == "Manual Background") {
            if (ComputeImageRectangleIntensity(pGel) == false) bSuccess = false;
            else {
                return CAnalysisObject.OKAY;
            }
        } else
            foreach (CColonySpot pSpot in pSpotArray) {
                // Each spot gets its own modal background from the pixels around it.
                if (BackgroundMode == "Mode of non-Spot") {
                    double CalModalVal = pSpot.GetRawBackgroundLevel();
                    bSuccess = ComputeModalNonSpotIntensity(pGel, pSpot, ref CalModalVal);
                    pSpot.SetRawBackgroundLevel(CalModalVal);
                    pSpot.ComputeRawBackground(pGel);
                } else if (BackgroundMode == "Manual Background") {
                    pSpot.SetRawBackgroundLevel(pBackground.GetAverageRawBackground());
                }
            }

        int nRetVal = CAnalysisObject.OKAY;
        if (bSuccess == true) {
            if (BackgroundMode == "Mode of non-Spot")
                pGel.SetBackgroundMode(CColonyGel.SUBMODE_MODE_NON_SPOT_SUBTRACT);
            else
                pGel.SetBackgroundMode(CColonyGel.SUBMODE_MANUAL_SUBTRACT);  //This tells the auto-recalculator that there's a background
        } else {
            // On failure both the manual rectangle and spot backgrounds are cleared and
            // USER_ABORTED is returned.
            pGel.ClearBackground(true);
            nRetVal = CAnalysisObject.USER_ABORTED;
        }

        // let the spots in the gel know that their values have changed
        pGel.RecalculateSpotMeasurements();
        return nRetVal;
    }

    // compute background value from the gaggle of pixels surrounding the spot
    public static bool ComputeModalNonSpotIntensity(CColonyGel pGel, CColonySpot pSpotIN, ref double pModalCalVal) {
        CTiff pTiff = pGel.GetTiff();
        int nImageWidth = pTiff.GetImageWidth();
        int nImageHeight = pTiff.GetImageHeight();

        CRect BackgroundRect;
        // Negative margins are treated as zero. The box is clipped to the image and uses inclusive
        // right and bottom.
        int nModeNonSpotMargin = Math.Max(pGel.GetModeNonSpotMargin(), 0);
        // build the box on the spot edge
        BackgroundRect.left = Math.Max(pSpotIN.m_BinaryImage.m_BoundingRectangle.left - nModeNonSpotMargin, 0);
        BackgroundRect.right = Math.Min(pSpotIN.m_BinaryImage.m_BoundingRectangle.right + nModeNonSpotMargin - 1, nImageWidth - 1);
        BackgroundRect.top = Math.Max(pSpotIN.m_BinaryImage.m_BoundingRectangle.top - nModeNonSpotMargin, 0);
        BackgroundRect.bottom = Math.Min(pSpotIN.m_BinaryImage.m_BoundingRectangle.bottom + nModeNonSpotMargin - 1, nImageHeight - 1);

        int nRectWidth = BackgroundRect.right - BackgroundRect.left + 1;

        // One histogram slot per possible raw value; 8 bits per sample gives 256 slots.
        int nPixels = (int)Math.Pow(2, pTiff.bitsPerSample);

        int[] hPixelArray = new int[nPixels];
        int i;

        // computing histogram of pixels in rect
        int nFileOffset = 0;
        uint[] pPixelArray = pTiff.GetAveragedPixelValues(nFileOffset, BackgroundRect);
        // The pixel count uses inclusive bounds, matching nRectWidth; a box spanning 10..19 is 10
        // wide.
        int nBytesRead = (BackgroundRect.right + 1 - BackgroundRect.left) * (BackgroundRect.bottom + 1 - BackgroundRect.top);
        i = 0;
        while (i < nBytesRead) {
            // pPixelArray is contiguous nPixels of data!!
            if (pPixelArray[i] > 0 && pPixelArray[i] < nPixels)
                hPixelArray[pPixelArray[i]]++;
            else hPixelArray[0]++;
            i++;
        }

        // lookup the spots in the box and decrement the count in the historam
        foreach (CSpotBase pSpotInArray in pGel.GetSpotsInGel()) {
            CSpotBase pCurSpot = pSpotInArray;

            do {
                // problem can happen if deleting overlapping spots
                if (pCurSpot.IsSelectedForDisplay(false) == false)
                    break;

                // binary image bounding rectangle is NOT pt past the end of the pixels (note excluding right and bottom)
                // i stole the intersection check from CRect::IntersectRect and applied it to the binary image bounding rect
                // since the coding there is terse if you don't understand intersection speak
                if (pCurSpot.m_BinaryImage.m_BoundingRectangle.top <= BackgroundRect.bottom &&
                    pCurSpot.m_BinaryImage.m_BoundingRectangle.bottom >= BackgroundRect.top &&
                    pCurSpot.m_BinaryImage.m_BoundingRectangle.left <= BackgroundRect.right &&
                    pCurSpot.m_BinaryImage.m_BoundingRectangle.right >= BackgroundRect.left) {
                    // good this spot is in us, need to go through the chords
                    // binary image chord start point is pt in rectangle
                    foreach (CChord pChord in pCurSpot.m_BinaryImage.m_SpotChords) {
                        // spot chord start point is NOT pt past the end of the pixels (note excluding right and bottom)
                        if (pChord.m_StartPoint.y >= BackgroundRect.top &&
                            pChord.m_StartPoint.y <= BackgroundRect.bottom) {
                            // BackgroundRect.top and BackgroundRect.left are pt inside rect

                            int nSharedChordStartX = Math.Max(pChord.m_StartPoint.x, BackgroundRect.left);
                            int nSharedChordEndX = Math.Min(pChord.m_StartPoint.x + pChord.m_ChordLength - 1, BackgroundRect.right);

                            int nInsideWidth = nSharedChordEndX - nSharedChordStartX + 1;
                            // Row-major index into the box: row offset times width plus column
                            // offset.
                            int nPixelArrayPosition = (pChord.m_StartPoint.y - BackgroundRect.top) * nRectWidth + nSharedChordStartX - BackgroundRect.left;
                            nFileOffset = 0;
                            int i1 = nPixelArrayPosition;
                            while (i1 < nPixelArrayPosition + nInsideWidth) {
                                // pPixelArray is contiguous nPixels of data!!!
                                if (pPixelArray[nFileOffset + i1] > 0 && pPixelArray[nFileOffset + i1] < nPixels)
                                    hPixelArray[pPixelArray[i1]]--;
                                else hPixelArray[0]--;
                                i1++;
                            }
                        }   // end if the chord is inside the rectangle
                    }   // end foreach chord
                }   // end if the binary bounding rect is in the rect
                // i'm counting on C laziness so the rest of these don't execute if the first part fails
            } while (false);   // end for the spot loop
        }   // end foreach spot

        // decide what is "background" and what isn't, I assume the area is heavily occupied by background regardless
        // what it is
        //   0     1     2 ..   n     n+1    n+2 ... nPixels
        //  of background |----------|--------------------| of the junk in the rect
        //  threshold to ^                        threshold^

        // clean out the extreme values
        int nValueHistLow = 0;
        // Low and high are the first and last populated slots; the bins are searched only between
        // them.
        for (; nValueHistLow < nPixels; nValueHistLow++)
            if (hPixelArray[nValueHistLow] > 0) break;
        if (nValueHistLow >= nPixels) {
            pModalCalVal = 0;
            return true;
        }
        int nValueHistHigh;
        for (nValueHistHigh = nPixels - 1; nValueHistHigh > 0; nValueHistHigh--)
            if (hPixelArray[nValueHistHigh] > 0) break;

        int nUsableArea = nValueHistHigh + 1 - nValueHistLow;

        // on a color image we never consider more than 256 values
        const int nPixelIntensityRange = 256;

        // check to make sure we aren't looking for stupid numbers of values
        // this fixes a bug in which we go for the scaling factor fine when the difference between the modes is 
        // ~ 280 (it's integer math so 256 and 512 would fit too).  Then dimValueHistIntervals becomes 560/256 = 2
        // with integer math...  but we only had 8 bits(tiff) and it's in 256 values so we really want 512 values (to get a scalar of 2 out)
        // so just bound it
        int nValueHistIntervals;
        // The bin width keeps the number of bins at or below 256. A span of 600 values gives
        // ceil(600/256) = 3.
        if (nUsableArea <= nPixelIntensityRange)
            nValueHistIntervals = 1;
        else
            nValueHistIntervals = (int)Math.Ceiling(nUsableArea / (float)nPixelIntensityRange);

        // do the averages
        // common for high end and low end
        pModalCalVal = 0;
        int nMaxPixels = 0;
        int nMaxPixelHistIndex = 0;

        // width of a bin in histogram values
        int nPixelVectorLength = nValueHistIntervals;

        // last histogram index a bin may start at
        int nLastPixelHistIndex = nPixels * 240 / 255 - nValueHistIntervals + 1;
        int nPixelArrayOffset = nValueHistLow;
        // last histogram index inside the current bin
        int nPixelVectorEnd = nPixelArrayOffset + nPixelVectorLength - 1;
        // we want the average of the bin with the highest number pixels
        // in the bin.........
        // the bin (nValueHistIntervals wide) slides along the histogram one value at a time

        int totalpix = 0;
        for (int i1 = nPixelArrayOffset; i1 <= nPixelVectorEnd; i1++) // sum the pixel counts of the first bin
        {
            totalpix += hPixelArray[i1]; //sum all the pixel counts in one bin
        }
        if (totalpix > nMaxPixels) {
            nMaxPixelHistIndex = nPixelArrayOffset;
            nMaxPixels = totalpix;
        }


        // A sliding sum: each step adds the slot entering the bin and drops the one leaving it, so
        // bins are never summed again in full.
        totalpix -= hPixelArray[nPixelArrayOffset];
        for (int i1 = nPixelArrayOffset + 1; i1 <= nLastPixelHistIndex; i1++) //loop over the rest of the values
        {
            nPixelVectorEnd++;
            totalpix += hPixelArray[nPixelVectorEnd]; //add the number of pixels we're about to include in the vector

            if (totalpix > nMaxPixels) {
                nMaxPixelHistIndex = i1;
                nMaxPixels = totalpix;
            }

            totalpix -= hPixelArray[i1]; //don't this pixel count twice next iteration!!!

        }

        // Returns true even if the histogram is empty; the value then stays 0.
        if (nMaxPixels > 0) // if the histogram was nonzero
            for (int i1 = nMaxPixelHistIndex; i1 <= nMaxPixelHistIndex + nPixelVectorLength - 1; i1++)
                pModalCalVal += pTiff.GetCalibratedValue((uint)(i1)) * (hPixelArray[i1] / (double)(nMaxPixels));

        return true;
    }

    // compute background level as average for all of the spots
    // hmmm, should this be just a rect to compute for non-spot areas???
    public static bool ComputeImageRectangleIntensity(CColonyGel pGel) {
        bool bSuccess = false;
        CBackground pBackground = pGel.m_pBackground;
        if (pBackground == null)
            return false;

        // copy this rectangle into the spot background stuff
        if ((bSuccess = ComputeAverageRawValueInRect(pGel)) == true) {
            int nRetval = ComputeRawManBackgroundForSpots(pGel);
            if (nRetval == CAnalysisObject.OKAY) bSuccess = true; else bSuccess = false;
        }

        return bSuccess;

    }

    public static bool ComputeAverageRawValueInRect(CColonyGel pGel) {
        return pGel.m_pBackground.ComputeAverageRawValueInRect(pGel);
    }

    /// <summary>
    /// Same as CBackground.ComputeRawManBackgroundForSpots, but assumes all spots are CColonySpot
    /// through the loop variable's type.
    /// </summary>
    public static int ComputeRawManBackgroundForSpots(CColonyGel pGel) {
        // assume operator error
        int nRetval = CAnalysisObject.FAILURE;

        CBackground pBackground = pGel.m_pBackground;

        // make sure there's spots in the gel
        List<CSpotBase> pSpotArray = pGel.GetSpotsInGel();
        if (pSpotArray == null || pSpotArray.Count < 1 || pBackground.IsDefined() == false)
            return nRetval;

        foreach (CColonySpot pSpot in pSpotArray) {
            pSpot.SetRawBackgroundLevel(pBackground.m_dAverageRawBackground);
            pSpot.ComputeRawBackground(pGel);
        }

        nRetval = CAnalysisObject.OKAY;

        // let the spots in the gel know that their values have changed
        pGel.RecalculateSpotMeasurements();

        return nRetval;
    }
}
