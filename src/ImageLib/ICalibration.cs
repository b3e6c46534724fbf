using System.Collections.Generic;

#nullable enable

namespace CALTADEX.ImageLib
{
    /// <summary>
    /// Intensity calibration for an image, reported as a unit, a lookup function and a range.
    /// </summary>
    public interface ICalibration
    {
        /// <summary>
        /// Intensity unit (e.g. mg/ml, OD)
        /// </summary>
        string unit { get; }
        /// <summary>
        /// Maps a raw pixel value i to a calibrated intensity in the given unit.
        /// </summary>
        double lookup(int i);
        /// <summary>
        /// Lowest intensity in data range
        /// </summary>
        double min { get; }
        /// <summary>
        /// Highest intensity in data range
        /// </summary>
        double max { get; }
        /// <summary>
        /// Original metadata (e.g. from TIFF tags)
        /// </summary>
        IDictionary<string, string> metadata { get; }

    }
}
