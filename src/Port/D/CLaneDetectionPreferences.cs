namespace CALTADEX.Port.D
{
    /// <summary>
    /// Settings of automatic lane detection in a gel image.
    /// </summary>
    /// <param name="percentageWidth">lane width as a percentage of the lane pitch (the distance between lane centres)</param>
    /// <param name="laneType">lane shape: bent lanes may curve (LT_NORMAL), or are kept straight or vertical</param>
    /// <param name="laneMethod">which detector runs: edge/band clusters (LM_METHOD1), gaps between lanes (LM_METHOD2), or both with the better result kept</param>
    public record CLaneDetectionPreferences(
        int percentageWidth = 90,
        eAutoLaneType laneType = eAutoLaneType.LT_NORMAL,
        eAutoLaneMethod laneMethod = eAutoLaneMethod.LM_BOTH)
    {
    }
}
