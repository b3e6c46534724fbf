namespace CALTADEX.Port.D
{
    /// <summary>
    /// 車線偵測設定
    /// </summary>
    /// <param name="percentageWidth">vp 頂點左右距離佔原圖百分比</param>
    /// <param name="laneType">車道類型</param>
    /// <param name="laneMethod">同時偵測方式</param>
    public record CLaneDetectionPreferences(
        int percentageWidth = 90,
        eAutoLaneType laneType = eAutoLaneType.LT_NORMAL,
        eAutoLaneMethod laneMethod = eAutoLaneMethod.LM_BOTH)
    {
    }
}
