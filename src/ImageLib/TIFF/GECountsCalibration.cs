/*
 * Converts raw grey values to counts with a square law, the value squared over 42948, and reports
 * a range from 0 up to the value of the grey level given to the constructor.
 */
using System.Collections.Generic;


namespace CALTADEX.ImageLib.TIFF
{
    using CalibrationKit;

    public class GECountsCalibration : ICalibration
    {
        public GECountsCalibration(int maxgrey)
        {
            this.min = 0;
            this.max = this.lookup(maxgrey);
        }
        public string unit { get { return "COUNTS"; } }
        public double min { get; private set; }
        public double max { get; private set; }

        public IDictionary<string, string> metadata
        {
            get
            {
                return new Dictionary<string, string>();
            }
        }

        public double lookup(int i)
        {
            // Casting one factor to double first keeps i*i out of int arithmetic, which would
            // overflow above 46340; e.g. 1000 gives 1000000/42948 ≈ 23.28.
            return i * (double)i / 42948.0;
        }
    }
}
