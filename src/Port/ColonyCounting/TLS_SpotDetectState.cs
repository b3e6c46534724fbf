namespace CALTADEX.Port.ColonyCounting;

/// <summary>
/// Detection results, returned as the analysis result codes and kept as the gel's detection state.
/// </summary>
public enum TLS_SpotDetectState
{
    TLSDS_OK = CAnalysisObjectBase.OKAY,
    TLSDS_ERROR = CAnalysisObjectBase.FAILURE
}
