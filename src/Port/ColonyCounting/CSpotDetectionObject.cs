namespace CALTADEX.Port.ColonyCounting;

public class CSpotDetectionObject : CSpotDetectionObjectBase
{

    public CSpotDetectionObject() : base()
	{

	}

    /// <summary>
    /// Runs the base rectangular detection, then for circular AOIs blanks map pixels outside the
    /// circle. Any failure is reported as a plain error.
    /// </summary>
    public override int DetectSpots(CGelBase pGel)	// in memory result stored in CGel::m_UnmeasuredGelMap
	{
		CSpotDetectParams pParams	= pGel.GetSpotDetectParams();

		int detect_result			= base.DetectSpots(pGel);
		if (detect_result != (int)TLS_SpotDetectState.TLSDS_OK)
			return (int)TLS_SpotDetectState.TLSDS_ERROR;

		// base class could return the AOI as the bounding rect of the AOI
		// for fully exploded plate we want circular AOIs only
		if (pParams.IsAOICircular())
		{
			if (!pGel.m_pUnmeasuredGelMap.WipeOutsideCircle())
				return (int)TLS_SpotDetectState.TLSDS_ERROR;
		}
 
		return (int)TLS_SpotDetectState.TLSDS_OK;
 	}
}
