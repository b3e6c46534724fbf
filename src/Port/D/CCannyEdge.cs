/*
 * Finds edges in a cropped TIFF with a Canny-style pipeline and keeps the results on the instance
 * for later queries. DetectEdges stores the image and clamps the deviation. EdgeDetector then
 * smooths with a sampled Gaussian, takes x and y derivatives, and keeps only local gradient maxima
 * as 0–255 values in m_Magnitude. TrackEdges seeds a chain at each pixel at or above the high
 * threshold and grows it through pixels at or above the low threshold, writing chain numbers into
 * m_TrackedEdges and the chains into m_EdgeArray. TrackEdges and follow read m_Image and
 * m_Magnitude as set by EdgeDetector, so EdgeDetector must run first.
 */
using System;
using System.Collections.Generic;
using CALTADEX;

namespace CALTADEX.Port.D
{
    class CCannyEdge
    {
        /// <summary>
        /// Dimensions of the image last passed to EdgeDetector; Size is Width times Height and is
        /// the length of every per-pixel array here. GetImageDetails hands out this same instance
        /// rather than a snapshot.
        /// </summary>
        public class ImageData
        {
            public CTiff.CroppedTiff pPixels;
            public int Width;
            public int Height;
            public int Size;
        }
        readonly ImageData m_Image = new ImageData();
        CTiff.CroppedTiff m_pTiff;
        double m_Deviation;
        int m_LowThreshold;
        int m_HighThreshold;
        /// <summary>
        /// One byte per pixel. It is zero except at gradient maxima kept by non-maximum
        /// suppression, scaled so that a quarter of the strongest gradient reaches 255.
        /// ReleaseMemory sets it to null.
        /// </summary>
        public byte[] m_Magnitude;
        /// <summary>
        /// Per-pixel chain number: 0 means the pixel is in no chain, otherwise it is the index in
        /// m_EdgeArray of the chain that took the pixel.
        /// </summary>
        public ushort[] m_TrackedEdges;
        /// <summary>
        /// TrackEdges puts an empty placeholder chain at index 0, so real chains start at 1 and 0
        /// stays free to mean "no chain" in m_TrackedEdges.
        /// </summary>
        public CTypedPtrArray<CEdgeChain> m_EdgeArray = new CTypedPtrArray<CEdgeChain>();
        public int GetNoOfEdges()
        {
            return m_EdgeArray.GetSize();
        }
        public ImageData GetImageDetails()
        {
            return m_Image;
        }
        public CTiff.CroppedTiff GetTiff()
        {
            return m_pTiff;
        }
        public void SetTiffToNull()
        {
            m_pTiff = null;
        }
        public CCannyEdge()
        {
            m_Magnitude = null;
            m_TrackedEdges = null;
        }
        /// <summary>
        /// Returns false for a null image or when EdgeDetector fails; otherwise returns the result
        /// of TrackEdges. A negative sd is raised to 0 before use.
        /// </summary>
        public bool DetectEdges(CTiff.CroppedTiff pTiff, double sd, int low, int high)
        {
            if (pTiff == null)
            {
                return false;
            }
            m_pTiff = pTiff;
            m_Deviation = CMath.Max(0, sd);
            if (!EdgeDetector(pTiff))
            {
                return false;
            }
            return TrackEdges(low, high);
        }
        public bool EdgeDetector(CTiff.CroppedTiff pTiff)
        {

            // Rows are stored one after another, so pixel (x, y) is at y * Width + x and the pixel
            // one row down is Width entries further on.
            int ReadPixel(int index) => pTiff.pixels[index];
            m_Image.Height = pTiff.GetImageHeight();
            m_Image.Width = pTiff.GetImageWidth();
            m_Image.pPixels = pTiff;
            m_Image.Size = m_Image.Height * m_Image.Width;
            const int max_size = 20;

            int width = m_Image.Width;

            double g_1_x, din_g_1_x, gp_1_x;
            // Each kernel holds one side of a symmetric filter: entry j is the weight at distance
            // j from the centre.
            double[] kernel = new double[max_size];
            double[] diffKernel = new double[max_size];
            double[] gaussianDerivativeKernel = new double[max_size];
            int[] rowOffset = new int[max_size];
            // Stops at the first j ≥ 2 whose Gaussian value is no longer above 0.005, so at least
            // two entries are used. For sd = 1 the values at j = 0..4 are 1, 0.61, 0.14, 0.011 and
            // 0.0003, so the loop stops at j = 4 with four entries.
            int j = 0;
            while (j < max_size)
            {
                g_1_x = gaussian(j, m_Deviation);
                if (!(g_1_x > 0.005) && (j >= 2))
                {
                    break;
                }
                din_g_1_x = gaussian(j - 0.5, m_Deviation);
                gp_1_x = gaussian(j + 0.5, m_Deviation);
                // Each weight averages the Gaussian at j − 0.5, j and j + 0.5, then divides by
                // 2πσ².
                kernel[j] = ((g_1_x + din_g_1_x + gp_1_x) / 3.0 / (6.283185 * m_Deviation * m_Deviation));
                // Difference of the Gaussian across the two half-pixel boundaries. It is zero at j
                // = 0 and negative for j ≥ 1 because the Gaussian falls with distance.
                diffKernel[j] = gp_1_x - din_g_1_x;
                gaussianDerivativeKernel[j] = (1.6 * gaussian(j, m_Deviation * 0.5) - g_1_x);
                rowOffset[j] = (j * m_Image.Width);
                j++;
            }
            // bigger_size is the number of kernel entries and small_size is the reach on each
            // side, so pixels closer than small_size to any border are never filtered.
            int bigger_size = j;
            int small_size = bigger_size - 1;
            int i;
            int center;
            double sum_x, sum_y;
            int i3;

            int width_limit = m_Image.Width - small_size;
            int height_limit = m_Image.Height - small_size;
            int start = (m_Image.Width * small_size);
            int end = (m_Image.Width * height_limit);

            // output holds the image smoothed vertically and temp2 the image smoothed
            // horizontally; entries outside the filtered band stay 0.
            float[] output = new float[m_Image.Size];
            float[] temp2 = new float[m_Image.Size];
            parallelGaussianConvolveX();

            var Dx = new float[m_Image.Size];
            var Dy = new float[m_Image.Size];
            var Msgn = new float[m_Image.Size];
            int count = 0;
            float maxGradient = 0f;
            // The x derivative differentiates the vertically smoothed image along each row, and
            // the y derivative differentiates the horizontally smoothed image down each column.
            // Because diffKernel is negative, sum_x is positive where values rise toward larger
            // column indexes. Near the band's border the sums reach into output and temp2 entries
            // that were never filled and so hold 0.
            for (i = start; i < end; i += m_Image.Width)
            {
                for (j = small_size; j < width_limit; j++)
                {
                    center = j + i;
                    sum_x = 0;
                    sum_y = 0;
                    i3 = 1;
                    while (i3 < bigger_size)
                    {
                        sum_x += diffKernel[i3] * (output[center - i3] - output[center + i3]);
                        sum_y += diffKernel[i3] * (temp2[center - rowOffset[i3]] - temp2[center + rowOffset[i3]]);
                        i3++;
                    }
                    Dx[center] = (float)sum_x;
                    Dy[center] = (float)sum_y;
                    Msgn[center] = (float)CMath.hypot(sum_x, sum_y);
                    maxGradient = Math.Max(maxGradient, Msgn[center]);
                }
                count++;
            }
            // This band is one pixel narrower on each side than the gradient band, so all eight
            // neighbours read below lie where Dx, Dy and Msgn were computed.
            m_Magnitude = new byte[m_Image.Size];
            width_limit = m_Image.Width - bigger_size;
            start = (m_Image.Width * bigger_size);
            end = (m_Image.Width * (m_Image.Height - bigger_size));
            // Maps a quarter of the strongest gradient to 255, with the factor capped at 20. With
            // maxGradient 100 the factor is 10.2, so a maximum of 12 becomes 122. With maxGradient
            // 40 the raw factor of 25.5 is capped to 20, and a flat image (maxGradient 0) gives
            // infinity, which is also capped to 20.
            float colourMag = 255f / (maxGradient / 4);
            colourMag = Math.Min(20, colourMag);
            count = 0;
            for (i = start; i < end; i += m_Image.Width)
            {
                for (j = bigger_size; j < width_limit; j++)
                {
                    center = j + i;
                    int nNorth = center - width;
                    int nSouth = center + width;
                    int nWest = center - 1;
                    int nEast = center + 1;
                    int nNW = nNorth - 1;
                    int nNE = nNorth + 1;
                    int nSW = nSouth - 1;
                    int nSE = nSouth + 1;

                    double gradX = Dx[center];
                    double gradY = Dy[center];
                    double gradMag = Msgn[center];
                    bool isMaximum;

                    // Same-sign components point the gradient along the north-west/south-east
                    // diagonal, so neighbour magnitudes are interpolated between that diagonal and
                    // the nearer axis: north/south when the y part dominates, west/east otherwise.
                    // Opposite signs, or a zero component, use the north-east/south-west diagonal
                    // instead.
                    if (gradX * gradY > 0.0)
                    {
                        double nwMag = Msgn[nNW];
                        double seMag = Msgn[nSE];
                        if (System.Math.Abs(gradX) < System.Math.Abs(gradY))
                        {
                            double nMag = Msgn[nNorth];
                            double sMag = Msgn[nSouth];
                            // Both sides of each test are multiplied by the dominant component
                            // instead of dividing by it. A tie with the interpolated value passes
                            // on the side of the south-east neighbour (north-east in the other
                            // branch) but not on the opposite side.
                            double scaled = System.Math.Abs(gradY * gradMag);
                            isMaximum = !(scaled < System.Math.Abs(gradX * seMag + (gradY - gradX) * sMag))
                                && !(scaled <= System.Math.Abs(gradX * nwMag + (gradY - gradX) * nMag));
                        }
                        else
                        {
                            double wMag = Msgn[nWest];
                            double eMag = Msgn[nEast];
                            double scaled = System.Math.Abs(gradX * gradMag);
                            isMaximum = !(scaled < System.Math.Abs(gradY * seMag + (gradX - gradY) * eMag))
                                && !(scaled <= System.Math.Abs(gradY * nwMag + (gradX - gradY) * wMag));
                        }
                    }
                    else
                    {
                        double neMag = Msgn[nNE];
                        double swMag = Msgn[nSW];
                        if (System.Math.Abs(gradX) < System.Math.Abs(gradY))
                        {
                            double nMag = Msgn[nNorth];
                            double sMag = Msgn[nSouth];
                            double scaled = System.Math.Abs(gradY * gradMag);
                            isMaximum = !(scaled < System.Math.Abs(gradX * neMag - (gradY + gradX) * nMag))
                                && !(scaled <= System.Math.Abs(gradX * swMag - (gradY + gradX) * sMag));
                        }
                        else
                        {
                            double wMag = Msgn[nWest];
                            double eMag = Msgn[nEast];
                            double scaled = System.Math.Abs(gradX * gradMag);
                            isMaximum = !(scaled < System.Math.Abs(gradY * neMag - (gradX + gradY) * eMag))
                                && !(scaled <= System.Math.Abs(gradY * swMag - (gradX + gradY) * wMag));
                        }
                    }

                    // With a zero gradient, scaled is 0 and the second test 0 <= 0 holds, so such
                    // pixels are never kept. Values above 255 are clipped to 255, and every other
                    // pixel keeps the 0 the new array started with.
                    if (isMaximum)
                    {
                        int v = (int)(gradMag * colourMag);
                        m_Magnitude[center] = (byte)(v < 256 ? v : 255);
                    }
                }
                count++;
            }
            Port.compareToReference("edge-magnitudes", m_Magnitude, byte.Parse);
            return true;

            void parallelGaussianConvolveX()
            {
                int rowStart = small_size + start;
                for (int row = small_size; row < height_limit; row++)
                {
                    int index = rowStart;
                    rowStart += width;
                    for (int column = small_size; column < width_limit; column++)
                    {
                        double verticalSum, horizontalSum;
                        verticalSum = horizontalSum = ReadPixel(index) * kernel[0];

                        int otherIndex = 1;
                        while (otherIndex < bigger_size)
                        {
                            verticalSum += kernel[otherIndex] * (ReadPixel(index - rowOffset[otherIndex]) + ReadPixel(index + rowOffset[otherIndex]));
                            horizontalSum += kernel[otherIndex] * (ReadPixel(index - otherIndex) + ReadPixel(index + otherIndex));
                            otherIndex++;
                        }
                        output[index] = (float)verticalSum;
                        temp2[index++] = (float)horizontalSum;
                    }
                }
            }
        }

        /// <summary>
        /// Unnormalised Gaussian: 1 at x = 0, falling to about 0.61 at x = s.
        /// </summary>
        public static double gaussian(double x, double s)
        {
            return (Math.Exp(-x * x / (2.0 * s * s)));
        }
        public bool TrackEdges(int low, int high)
        {
            // thresholds are absolute values, sorted in order
            m_LowThreshold = CMath.Min(low, high);
            m_HighThreshold = CMath.Max(low, high);
            // After ordering, low is clamped to 1..255 and high to 0..255. If both inputs are 0,
            // low becomes 1 and high stays 0, so every pixel can start a chain.
            m_LowThreshold = CMath.Max(1, m_LowThreshold);
            m_LowThreshold = CMath.Min(255, m_LowThreshold);
            m_HighThreshold = CMath.Max(0, m_HighThreshold);
            m_HighThreshold = CMath.Min(255, m_HighThreshold);

            int i, j;

            // Needs m_Magnitude and m_Image from EdgeDetector; after ReleaseMemory the magnitude
            // reads below throw on the null array.
            m_TrackedEdges = new ushort[m_Image.Size];
            m_EdgeArray.RemoveAll();

            CEdgeChain pEdge = new CEdgeChain();
            m_EdgeArray.Add(pEdge);
            bool exceedMaxEdge = false;

            // Scans column by column (x outer, y inner), so chain numbers are handed out in that
            // order.
            for (i = 0; i < m_Image.Width; i++)
            {
                for (j = 0; j < m_Image.Height; j++)
                {
                    int index = i + (m_Image.Width * j);
                    // Greater than the maximum point
                    // Potential new edge found
                    if (m_Magnitude[index] >= m_HighThreshold)
                    {
                        CEdgeChain pPixelEdge = new CEdgeChain();
                        follow(i, j, pPixelEdge);
                        // A seed that already belongs to a chain yields an empty chain and is
                        // ignored. A one-pixel chain is not kept and its label is set back to 0,
                        // which leaves that pixel free to join a later chain. The next chain
                        // reuses the same number because m_EdgeArray did not grow.
                        if (pPixelEdge.GetSize() > 1)
                        {
                            m_EdgeArray.Add(pPixelEdge);
                            // Stops all tracking once 65535 entries exist, placeholder included,
                            // so every label fits in a ushort.
                            if (m_EdgeArray.GetSize() >= 65535)
                            {
                                exceedMaxEdge = true;
                                break;
                            }
                        }
                        else if (pPixelEdge.GetSize() != 0)
                        {
                            m_TrackedEdges[index] = 0;
                        }
                    }
                }
                if (exceedMaxEdge) break;
            }

            Port.compareToReference("tracked-edges", m_TrackedEdges, ushort.Parse);

            return true;
        }
        /// <summary>
        /// Depth-first trace with an explicit stack. Each pixel it takes gets the current size of
        /// m_EdgeArray as its label, which is the index pEdge will have if the caller then adds it.
        /// </summary>
        public bool follow(int startI, int startJ, CEdgeChain pEdge)
        {
            var stack = new Stack<(int i, int j)>();

            for (stack.Push((startI, startJ)); stack.Count > 0;)
            {
                var (i, j) = stack.Pop();
                // The neighbour window is clamped to the image, so border pixels look only inward.
                int iMax = Math.Min(i + 1, m_Image.Width - 1);
                int iMin = Math.Max(i - 1, 0);
                int jMax = Math.Min(j + 1, m_Image.Height - 1);
                int jMin = Math.Max(j - 1, 0);
                long index = i + (m_Image.Width * j);
                // A pixel can be pushed more than once before it is popped; this check drops the
                // repeats and also pixels already owned by earlier chains.
                if (m_TrackedEdges[index] != 0)
                    continue;

                m_TrackedEdges[index] = (ushort)m_EdgeArray.GetSize();

                pEdge.AddPoint(i, j);
                // From each pixel only the first unlabelled neighbour at or above the low threshold
                // is pushed, scanning from the bottom-right. The trace follows one branch rather than
                // the full connected region.
                for (int x = iMax; x >= iMin; x--)
                {
                    bool exit = false;
                    for (int y = jMax; y >= jMin; y--)
                    {
                        if ((y == j) && (x == i)) continue;

                        long mIndex = x + (m_Image.Width * y);
                        if (m_Magnitude[mIndex] >= m_LowThreshold && m_TrackedEdges[mIndex] == 0)
                        {
                            stack.Push((x, y));
                            exit = true;
                            break;
                        }
                    }
                    if (exit)
                        break;
                }
            }

            // Within TrackEdges this is always true, because the placeholder makes every new label
            // at least 1. TrackEdges goes by the chain size instead.
            return m_TrackedEdges[startI + (startJ * m_Image.Width)] != 0;
        }

        /// <summary>
        /// Frees only the magnitude map; m_TrackedEdges and the chains stay usable, but TrackEdges
        /// cannot run again until EdgeDetector has.
        /// </summary>
        public void ReleaseMemory()
        {
            m_Magnitude = null;
        }
        /// <summary>
        /// Out-of-range positions return 0, the same value as a pixel that is in no chain.
        /// </summary>
        public ushort GetEdgeIndex(int Position)
        {
            if ((Position < 0) || (Position >= m_Image.Size))
            {
                return 0;
            }
            return m_TrackedEdges[Position];
        }
        /// <summary>
        /// Index 0 returns the empty placeholder chain; out-of-range indexes return null.
        /// </summary>
        public CEdgeChain GetEdge(int Index)
        {
            if ((Index < 0) || (Index > m_EdgeArray.GetUpperBound()))
            {
                return null;
            }
            return m_EdgeArray.GetAt(Index);
        }
    }
}
