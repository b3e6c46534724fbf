/*
 * Plain data records for a calibration: the step wedge and its units, the fitted curve type,
 * provenance strings (image file, hash, pc, timestamp) and a precomputed lookup table that
 * TLTiffCalibration uses as its value mapping.
 */
using System.Text.Json.Serialization;

namespace CALTADEX.CalibrationKit
{
    public enum CurveType
    {
        STRAIGHT_LINE = 0,
        POLY2 = 1,
        EXPONENTIAL = 4,
        POWER = 5,
        LOG = 6,
        RODBARD = 7,
        GAMMA_VARIATE = 8,
        LOG2 = 9,
        RODBARD2 = 10,
        EXP_WITH_OFFSET = 11,
        GAUSSIAN = 12,
        EXP_RECOVERY = 13
    }

    public class StepWedge
    {
        public string name { get; set; }
        public double[] steps { get; set; }
        public string unitName { get; set; }
        public string unitSymbol { get; set; }
    }

    public class CalibrationInfo
    {
        public StepWedge wedge { get; set; }
        public CurveType curveType { get; set; }
        public string imageHash { get; set; }
        public string imageFile { get; set; }
        public string pc { get; set; }
        public string timestamp { get; set; }
        /// <summary>
        /// Indexed directly by raw pixel value in TLTiffCalibration.lookup, so it needs an entry
        /// for every value a page can hold.
        /// </summary>
        public double[] lookupTable { get; set; }
        public bool manuallyInverted { get; set; }
    }
}
