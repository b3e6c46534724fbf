/*
 * Wraps one page of an ImageLib image so the colony-counting code can read pixel values by page
 * coordinates, as KillDuffSplits does through GetSimplePixelValues. An instance only works after
 * AdaptTiff sets its page and the getter that every pixel read goes through.
 */
using System;
using System.Linq;

namespace CALTADEX.ColonyCounting
{
    public class CTiff
    {
        CALTADEX.ImageLib.Image src;
        CALTADEX.ImageLib.Page page;
        Func<int, int, int> getter;

        /// <summary>
        /// The getter closes over the chosen page and an interpolator picked by intensityProcessor
        /// and the page's grey upper bound.
        /// </summary>
        public static CTiff AdaptTiff( CALTADEX.ImageLib.Image src, int pagen, string intensityProcessor )
        {
            var tif = new CTiff();

            tif.src = src;
            tif.page = src.page[pagen];
            var intens = CALTADEX.ImageLib.Work.PixelInterp.pixelInterpNamed( intensityProcessor, tif.page.greyUpperBound );
            tif.getter = (x, y) => intens(tif.page, x, y);
            return tif;
        }

        public int bitsPerSample
        {
            get { return page.bitsPerSample; }
        }

        /// <summary>
        /// Both corners are inclusive. peakHeight starts at 0, so it reports the largest intensity,
        /// or 0 if every value is below zero.
        /// </summary>
        public double GetCalibratedTotalPixelValue(CPoint startPixel, CPoint endPixel, out double peakHeight)
        {
            peakHeight = 0.0;
            double totalPixelValue = 0.0;

            for (int yIter = startPixel.y; yIter <= endPixel.y; yIter++)
            {
                for (int xIter = startPixel.x; xIter <= endPixel.x; xIter++)
                {
                    var pixelValue = page.intensity(getter(xIter, yIter));

                    totalPixelValue += pixelValue;
                    peakHeight = Math.Max(peakHeight, pixelValue);
                }
            }

            return totalPixelValue;
        }
        public uint GetSinglePixelValue(int x, int y)
        {
            return (uint)getter(x, y);
        }
        public double GetCalibratedValue(uint rawValue)
        {
            return rawValue;
        }
        public int GetImageWidth()
        {
            return src.page[0].width;
        }
        public int GetImageHeight()
        {
            return src.page[0].height;
        }

        public bool FillRowArrayFromTiff(int[] pHeaderRow, CPoint headerStartPoint, int width)
        {
            for (int col = 0; col < width; col++)
            {
                pHeaderRow[col] = getter(headerStartPoint.x + col, headerStartPoint.y);
            }
            return true;
        }
        /// <summary>
        /// Corners are inclusive, so the buffer holds (Width()+1) by (Height()+1) values, row by
        /// row from (left, top).
        /// </summary>
        public uint[] GetSimplePixelValues(CRect r)
        {
            int width = r.Width() + 1, height = r.Height() + 1;
            uint[] result = new uint[width * height];
            for (int row = 0; row < height; row++)
            {
                for (int col = 0; col < width; col++)
                    result[row * width + col] = GetSinglePixelValue(col + r.left, row + r.top);
            }
            return result;
        }
        /// <summary>
        /// averageSize is ignored, so this returns the same values as GetSimplePixelValues.
        /// </summary>
        public uint[] GetAveragedPixelValues(int averageSize, CRect rect)
        {
            return GetSimplePixelValues(rect);
        }
        /// <summary>
        /// Only averageSize 0 is accepted; any other value throws NotSupportedException.
        /// </summary>
        public double GetAveragePixelValue(CPoint p, int averageSize)
        {
            if (averageSize != 0)
                throw new NotSupportedException();
            return getter(p.x, p.y);
        }
    }
}
