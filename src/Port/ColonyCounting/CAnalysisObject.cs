namespace CALTADEX.Port.ColonyCounting;

/// <summary>
/// Colony analysis: detection runs through CSpotDetectionObject and background levels through
/// CBackgroundSubtractionObject.
/// </summary>
public class CAnalysisObject : CAnalysisObjectBase
{
    public CAnalysisObject(CColonyGel pGel) : base(pGel)
    {
    }

    protected override void CreateSpotDetectionObject(out CSpotDetectionObjectBase pObj)
    {
        pObj = new CSpotDetectionObject();
    }

    public int ComputeBackgroundForSpots(string BackgroundMode)
    {
        return CBackgroundSubtractionObject.ComputeRawBackgroundForSpots((CColonyGel)m_pOwnerGel, BackgroundMode);
    }
}
