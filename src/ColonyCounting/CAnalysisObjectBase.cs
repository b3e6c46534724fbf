/*
 * Runs spot detection and measurement on its owning gel by asking subclasses for a detector or
 * measurement object and calling overridable hooks around each pass. DetectSpots validates the
 * gel's detection parameters, runs the detector, then tells PostDetectSpots whether the result was
 * OKAY. MeasureSpots can first empty the gel's spot list, measures over a given or whole-image
 * area, then hands the result to PostMeasureSpots.
 */
namespace CALTADEX.Port.ColonyCounting;

public abstract class CAnalysisObjectBase {
    public const int OKAY = 1;
    public const int FAILURE = 2;
    public const int USER_ABORTED = 3;
    public const int UNNECESSARY = 4;
    protected CGelBase m_pOwnerGel;
    protected abstract void CreateSpotDetectionObject(out CSpotDetectionObjectBase pObj);

    public CAnalysisObjectBase(CGelBase pGel) {
        m_pOwnerGel = pGel;
    }
    public int DetectSpots() {
        int nResult = 0;

        // A failed check returns 0, which matches none of the result constants, and no detector is
        // created.
        if (!PreDetectSpots()) return nResult;

        CSpotDetectionObjectBase pSpotDetector = null;
        CreateSpotDetectionObject(out pSpotDetector);

        nResult = pSpotDetector.DetectSpots(m_pOwnerGel);

        // if it works, we're done
        PostDetectSpots(nResult == OKAY);

        return nResult;
    }

    public float GetMinDetectionRatio() {
        return CSpotDetectionObjectBase.GetMinDetectionRatio(m_pOwnerGel);
    }

    public int ComputeBluePercentTable(double[] pBlueTable, CRect? AreaOfInterest = null, int NoiseFactor = 5, int OperatorSize = 31, int BackgroundFactor = 0) {
        CreateSpotDetectionObject(out CSpotDetectionObjectBase pSpotDetector);

        // A null area is passed on as the empty rect (0,0,0,0); the other parameters keep their
        // defaults unless given.
        return pSpotDetector.ComputeBluePercentTable(m_pOwnerGel, pBlueTable, AreaOfInterest ?? CRect.r(0, 0, 0, 0), NoiseFactor, OperatorSize, BackgroundFactor);
    }

    public int MeasureSpots(bool bClearOldSpots = true, CRect? measRectP = null) {
        CRect measRect = measRectP ?? CRect.r(0, 0, 0, 0);
        
        // A false PreMeasureSpots stops here, before any existing spots are cleared.
        if (!PreMeasureSpots())
            return FAILURE;

        CreateSpotMeasurementObject(out CMeasurementObject MeasObject);

        // After emptying the list, the gel totals are recomputed so they reflect no spots.
        if (bClearOldSpots) {
            // Clear the spots list, the selected count, the background, and any other analysis specific items
            m_pOwnerGel.GetSpotsInGel().Clear();
            m_pOwnerGel.m_NumSelectedSpots = 0;
            ClearSpotsExtra();

            // recompute the gel measurement numbers
            m_pOwnerGel.RecalculateSpotMeasurements();
        }

        int nRetVal = USER_ABORTED;

        // set the image rect if the input rectangle is empty
        if (measRect == CRect.r(0, 0, 0, 0)) {
            // An empty rect means the whole image: a 640x480 image gives (0,0)-(639,479), so right
            // and bottom name the last pixel.
            measRect.BottomRight = CPoint.pt(m_pOwnerGel.GetSize().cx - 1, m_pOwnerGel.GetSize().cy - 1);     // GetSize returns width and height, not highest pixel
        }

        // let the object do it
        nRetVal = MeasObject.MeasureSpots(m_pOwnerGel, measRect);

        MeasObject = null;

        PostMeasureSpots(nRetVal);

        return nRetVal;
    }

    public virtual int RecalculateVolumesOfAllSpots() {
        CreateSpotMeasurementObject(out CMeasurementObject MeasObject);
        return MeasObject.RecalculateVolumesOfAllSpots(m_pOwnerGel);
    }

    public int RecalculateCoordsOfAllSpots() {
        CreateSpotMeasurementObject(out CMeasurementObject MeasObject);
        return MeasObject.RecalculateCoordsOfAllSpots(m_pOwnerGel);
    }

    protected virtual void CreateSpotMeasurementObject(out CMeasurementObject pObj) {
        pObj = new CMeasurementObject();
    }

    /// <summary>
    /// The base check fails only when ValidateParams rejects the gel's current detection
    /// parameters.
    /// </summary>
    protected virtual bool PreDetectSpots() {
        if (!CSpotDetectionObjectBase.ValidateParams(m_pOwnerGel.GetSpotDetectParams())) return false;

        return true;
    }
    protected virtual void PostDetectSpots(bool a) {
    }

    protected virtual bool PreMeasureSpots() {
        return true;
    }
    protected virtual void PostMeasureSpots(int a) {
    }

    protected virtual void ClearSpotsExtra() {
    }

    public int DoSensitivityHistogram(double Proportion, ref int MinEffectiveSensitivity, ref int BestGuessSensitivity) {
        CreateSpotDetectionObject(out CSpotDetectionObjectBase pSpotDetector);
        return  pSpotDetector.DoSensitivityHistogram(m_pOwnerGel, Proportion, ref MinEffectiveSensitivity, ref BestGuessSensitivity);
    }
    
}
