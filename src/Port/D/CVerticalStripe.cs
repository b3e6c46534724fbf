namespace CALTADEX.Port.D;

/// <summary>
/// A horizontal strip of the image read one column at a time: for the current column (averaged
/// with Smoothing columns either side) it gives the range of grey levels down the strip, taken
/// from their histogram with the darkest and brightest 5% left out so that specks do not count.
/// </summary>
internal class CVerticalStripe
{
    public enum eWhatToCalculate { CALC_HIST }
    private CTiff.CroppedTiff m_pTiff;
    private CRect m_AOI;
    private int m_Smoothing, m_Min, m_Max;

    public void SetInputs(CTiff.CroppedTiff pTiff, CRect aoi, eWhatToCalculate what, int Smoothing)
    {
        m_pTiff = pTiff; m_AOI = aoi; m_Smoothing = Math.Max(Smoothing, 0);
    }

    public void UpdateCurrentXPosition(int x)
    {
        var values = new List<int>();
        int bottom = Math.Min(m_AOI.bottom, m_pTiff.GetImageHeight() - 1);
        int left = Math.Max(0, x - m_Smoothing), right = Math.Min(m_pTiff.GetImageWidth() - 1, x + m_Smoothing);
        for (int y = Math.Max(0, m_AOI.top); y <= bottom; y++)
        {
            double sum = 0;
            for (int i = left; i <= right; i++) sum += m_pTiff.GetSinglePixelValue(y * m_pTiff.GetImageWidth() + i);
            if (right >= left) values.Add((int)(sum / (right - left + 1) + 0.5));
        }
        values.Sort();
        int cut = values.Count / 20;
        m_Min = values.Count > 0 ? values[cut] : 0;
        m_Max = values.Count > 0 ? values[values.Count - 1 - cut] : 0;
    }

    public void GetHistLimits(out int min, out int max) { min = m_Min; max = m_Max; }
}
