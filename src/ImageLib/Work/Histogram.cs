namespace CALTADEX.ImageLib.Work;

public static class Histogram
{
    /// <summary>
    /// The count of each grey level of the slice's page, as its intensity reads them. The view
    /// transform only moves pixels, so the page is counted as it is stored.
    /// </summary>
    public static long[] histogramCounts(Image image, ImageSlice slice)
    {
        var page = image.page[slice.page];
        var interp = PixelInterp.pixelInterpNamed(slice.intensity, page.greyUpperBound);
        var counts = new long[page.greyUpperBound + 1];
        for (int y = 0; y < page.height; y++)
            for (int x = 0; x < page.width; x++)
            {
                var g = interp(page, x, y);
                if (g >= 0)
                    ++counts[Math.Min(g, page.greyUpperBound)];
            }
        return counts;
    }

    /// <summary>
    /// The display range: the grey levels between which all but the sparsest tenth of a percent at
    /// each end lie. An empty histogram gives the whole range.
    /// </summary>
    public static range_t autoLevels(long[] counts)
    {
        var total = counts.Sum();
        if (total == 0)
            return new range_t(0, counts.Length - 1);
        var tail = total / 1000;
        int lo = 0, hi = counts.Length - 1;
        for (long sum = counts[lo]; sum <= tail && lo < hi; sum += counts[lo])
            ++lo;
        for (long sum = counts[hi]; sum <= tail && hi > lo; sum += counts[hi])
            --hi;
        return new range_t(lo, hi);
    }
}
