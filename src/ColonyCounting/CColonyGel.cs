namespace CALTADEX.Port.ColonyCounting;

public struct SensitivityGuess {
    public int MinEffectiveSensitivity { get; set; }
    public int BestGuessSensitivity { get; set; }
}

/// <summary>
/// Colony-counting gel that adds background subtraction on top of CGelBase.
/// </summary>
public class CColonyGel:CGelBase {
    // globals from spots.cpp
    const int g_nModeNonSpotMarginDefault = 45; // to give a 90x90+ box minimum

    // Variables related to background subtraction
    protected int m_BackgroundMode;    // holds the background sub-mode (one of the SUBMODE_ values)

    // holds the left right top and bottom of the no spot margin
    // pixels outside the spot bounding box but inside the pixel margin are counted for modal intensity
    protected int m_nModeNonSpotMargin;

    // Calculated things
    protected double m_TotalSpotBackground;
    protected double m_TotalGelBackground;

    // Manual background
    public CBackground? m_pBackground;
    public CColonyGel(CTiff tiff) : base(tiff) {
        m_pSpotDetectParams = new CSpotDetectParams();
        m_pAnalysis = CreateAnalysisObject();

        // set up all the background mode and levels information
        m_BackgroundMode = SUBMODE_NO_SUBTRACT;
        m_pBackground = null;

        m_nModeNonSpotMargin = g_nModeNonSpotMarginDefault;
    }

    public virtual CAnalysisObject GetAnalysisObject() { return (CAnalysisObject) m_pAnalysis; }

    /// <summary>
    /// Creates the analysis object used by this gel
    /// </summary>
    private CAnalysisObjectBase CreateAnalysisObject() { return new CAnalysisObject(this); }

    public void ClearScale() {
        m_XScale = 0;
        m_YScale = 0;
    }

    /// <summary>
    /// Scaling information expressed as pixels per inch is required to find spots, this ensures
    /// that information is available
    /// </summary>
    public static bool IsScalingInfoPresent() {
        bool bRetVal = false;

        // default scale now read from the tiff, always "right" unless the tiff isn't maintained
        double scalex = 0;
        double scaley = 0;
        GetScale(out scalex, out scaley);
        if (scalex > 0 && scaley > 0)
            bRetVal = true;

        return bRetVal;
    }

    /// <summary>
    /// The order matters: measure, then volumes, then backgrounds, because background subtraction
    /// relies on the volumes already computed.
    /// </summary>
    public int MeasureSpots() {
        // let the object do it
        if (m_pAnalysis!.MeasureSpots(true) != CAnalysisObject.OKAY)
            return CAnalysisObject.FAILURE;

        // to recompute the volume of all the spots so we have DPI figured out
        if (m_pAnalysis.RecalculateVolumesOfAllSpots() != CAnalysisObject.OKAY)
            return CAnalysisObject.FAILURE;

        // we need to separate background computation from volume computation.  The vols in spots are all
        // right now
        RemeasureAllSpots();

        return CAnalysisObject.OKAY;
    }

    public int DetectSpots() { return m_pAnalysis!.DetectSpots(); }

    public override void SetSpotDetectParams(CSpotDetectParams pParams) {
        base.SetSpotDetectParams(pParams);
        m_pSpotDetectParams!.SetCircularAOI(pParams.IsAOICircular());
    }

    public override CSpotBase CreateNewSpot(CSpotBase? pCopySpot = null) {
        if (pCopySpot == null)
            return new CColonySpot(this);
        return new CColonySpot((CColonySpot)pCopySpot, this);
    }

    /// <summary>
    /// Returns true when there is no background, or when the click was inside it and the background
    /// was then deleted.
    /// </summary>
    public bool IsManBackgroundDeleted(CPoint pt) {
        if (m_pBackground != null) {
            if (m_pBackground.IsPointInsideRect(pt)) {
                ClearBackground();
                return true;
            }
            return false;
        }
        return true;
    }

    public bool
        GetBackgroundRect(out CRect rectBackground) // DO NOT USE THIS TO MEASURE SPOT BACKGROOUND + EDGE!!! returns false if no manual background is set
                                                    // no other means exists to determine if manual background is available (edge isn't)
    {
        if (m_pBackground != null) {
            rectBackground = m_pBackground.GetBackgroundRect();
            return true;
        }
        rectBackground = CRect.r(0, 0, 0, 0);
        return false;
    }

    // called from draw circle when whiting or erasing
    public bool CreateNewManBackground(CRect rectBackground) {
        bool bRetVal = false;

        // keep the rectangle inside the image (right and bottom are one past the last pixel)
        CSize imageSize = GetSize();
        rectBackground.NormalizeRect();
        rectBackground.left = Math.Clamp(rectBackground.left, 0, Math.Max(imageSize.cx, 0));
        rectBackground.right = Math.Clamp(rectBackground.right, 0, Math.Max(imageSize.cx, 0));
        rectBackground.top = Math.Clamp(rectBackground.top, 0, Math.Max(imageSize.cy, 0));
        rectBackground.bottom = Math.Clamp(rectBackground.bottom, 0, Math.Max(imageSize.cy, 0));

        if (rectBackground.Width() == 0 || rectBackground.Height() == 0)
            bRetVal = false;
        else {
            ClearBackground();
            m_pBackground = new CBackground(rectBackground);
            bRetVal = true;
        }

        return bRetVal;
    }

    // to recompute the background of all the spots if needed
    public bool RemeasureAllSpots() {
        bool bRetVal = false;

        switch (m_BackgroundMode) {
            case CColonyGel.SUBMODE_MANUAL_SUBTRACT:
            (m_pAnalysis as CAnalysisObject)!.ComputeBackgroundForSpots("Manual Background");
            break;
            case CColonyGel.SUBMODE_MODE_NON_SPOT_SUBTRACT:
            // The manual rectangle is kept, so switching back to manual mode still has it.
            ClearBackground(false);
            (m_pAnalysis as CAnalysisObject)!.ComputeBackgroundForSpots("Mode of non-Spot");
            break;
            // default is clear the spots and the CBackground*
            case CColonyGel.SUBMODE_NO_SUBTRACT:
            ClearBackground(false);
            break;
        }

        return bRetVal;
    }

    public override void ClearSpots() {
        base.ClearSpots();
        m_BackgroundMode = CColonyGel.SUBMODE_NO_SUBTRACT;
    }

    public override void DeleteSpots() {
        // delete backgrounds, delete spots in gel, recalc measurements, don't clear the scling info
        base.DeleteSpots();
    }

    public bool IsManualBackgroundSet() { return m_pBackground != null; }

    /// <summary>
    /// Clear the background information including things computed from the background info and the background mode information
    /// </summary>
    /// <param name="bComplete">If true, delete the manual background (CBackground object).</param>
    public void ClearBackground(bool bComplete = true) {
        // background obj
        if (bComplete && m_pBackground != null)
            m_pBackground = null;

        // spot background
        foreach (var pSpot in m_SpotsInGel)
            ((CColonySpot)pSpot).ClearBackground();
    }

    // first used by project serializer accessors
    public void SetBackgroundMode(int nBackgroundSubmode) { m_BackgroundMode = nBackgroundSubmode; }
    public int GetBackgroundMode() { return m_BackgroundMode; }
    
    /// <summary>
    ///               mode non-spot margin accessors
    /// Query and set the width, in pixels, of the border margin around each spot's bounding box that is used to determine the spot's background intensity 
    /// </summary>
    public void SetModeNonSpotMargin(int nModeNonSpotMargin) { m_nModeNonSpotMargin = nModeNonSpotMargin; }
    public int GetModeNonSpotMargin() { return m_nModeNonSpotMargin; }

    /// <summary>
    /// Cause the gel to guess sensitivity per spot detection parameters (Min Intensity, Min Area, Max Spots)
    /// </summary>
    /// <returns>A value containing the <c>MinEffectiveSensitivity</c> and the <c>BestGuessSensitivity</c>  </returns>
    public SensitivityGuess GuessSensitivity() {
        // The sensitivity values below are starting values passed in by ref and replaced by the
        // detector.
        double Proportion = 5;

        int MinEffectiveSensitivity = 2000; // out put parameteres
        int BestGuessSensitivity = 8475;
        CAnalysisObject pAnalysisObj = GetAnalysisObject();
        pAnalysisObj.DoSensitivityHistogram(Proportion, ref MinEffectiveSensitivity, ref BestGuessSensitivity);

        var retVal = new SensitivityGuess {
            MinEffectiveSensitivity = MinEffectiveSensitivity,
            BestGuessSensitivity = BestGuessSensitivity
        };
        return retVal;
    }
    public void applySettings(CALTADEX.JSONBody.DetectColonyParamsBody detectParams, CALTADEX.JSONBody.ColonyBackground backgroundSubtract = null) {
        backgroundSubtract ??= new CALTADEX.JSONBody.ColonyBackground { backgroundMethod = SUBMODE_NO_SUBTRACT, nonSpotMargin = g_nModeNonSpotMarginDefault };
        CSpotDetectParams spotDetectParams = CSpotDetectParams.fromJSON(detectParams);
        SetSpotDetectParams(spotDetectParams);

        // Manual mode with no rectangle falls back to no subtraction before the mode is stored.
        if (backgroundSubtract.backgroundMethod == CGelBase.SUBMODE_MANUAL_SUBTRACT) {
            var rect = backgroundSubtract.manualBackgroundRect;
            if (!rect.HasValue)
                backgroundSubtract.backgroundMethod = CGelBase.SUBMODE_NO_SUBTRACT;
        }
        SetBackgroundMode(backgroundSubtract.backgroundMethod);
        var rect2 = backgroundSubtract.manualBackgroundRect;
        // A background is always created; without a rectangle it is the 1x1 one at the origin.
        CreateNewManBackground(CRect.r(rect2?? new CALTADEX.f.Recti(0,0,1,1)));
        SetModeNonSpotMargin(backgroundSubtract.nonSpotMargin);
    }
}
