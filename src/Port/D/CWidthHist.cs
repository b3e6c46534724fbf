namespace CALTADEX.Port.D;

/// <summary>
/// Histogram of the widths of the enclosed regions found in a gel. Bands of one gel are about as
/// wide as its lanes, so the most common width (counted with its neighbours) stands for the band
/// width, and regions under half or over twice that width are not bands.
/// </summary>
internal class CWidthHist
{
    private readonly int m_Mode;

    public CWidthHist(CEnclosedRegions regions)
    {
        var counts = new Dictionary<int, int>();
        for (int i = 0; i < regions.GetNoOfRegions(); i++)
        {
            int w = regions.GetRegion(i).GetWidth();
            counts[w] = counts.GetValueOrDefault(w) + 1;
        }
        int best = 0;
        foreach (int w in counts.Keys)
        {
            int n = counts[w] + counts.GetValueOrDefault(w - 1) + counts.GetValueOrDefault(w + 1);
            if (n > best || (n == best && w > m_Mode)) { best = n; m_Mode = w; }
        }
    }

    public int GetLoThreshold() => m_Mode / 2;
    public int GetHiThreshold() => m_Mode * 2;
}
