/*
 * Adapts a stored calibration record to ICalibration: fromBytes decodes UTF-8 XML into a
 * CalibrationInfo, the constructor takes the range from the lookup table's extremes, and lookup
 * reads the table entry at the raw pixel value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Text;


namespace CALTADEX.ImageLib.TIFF
{
    using CalibrationKit;

    public class TLTiffCalibration : ICalibration
    {
        public TLTiffCalibration(CalibrationInfo cal)
        {
            this.cal = cal;
            // Min and Max throw on an empty table, so the table needs at least one entry.
            min = cal.lookupTable.Min();
            max = cal.lookupTable.Max();
        }
        private CalibrationInfo cal { get; set; }
        public double min { get; }
        public double max { get; }
        public string unit { get { return cal.wedge.unitName; } }
        /// <summary>
        /// No clamping: a pixel value at or beyond the table length throws
        /// IndexOutOfRangeException.
        /// </summary>
        public double lookup(int i) { return cal.lookupTable[i]; }
        public System.Collections.Generic.IDictionary<string, string> metadata
        {
            get
            {
                // Built anew on each read; like unit, it reads through wedge, so a record without
                // a wedge fails here.
                return new Dictionary<string, string>()
                {
                    { "curve type", cal.curveType.ToString() },
                    { "image file", cal.imageFile },
                    { "image hash", cal.imageHash },
                    { "inverted", cal.manuallyInverted.ToString() },
                    { "pc", cal.pc },
                    { "timestamp", cal.timestamp },
                    { "step wedge", cal.wedge.name },
                    { "unit", cal.wedge.unitName },
                    { "unit symbol", cal.wedge.unitSymbol }
                };
            }
        }

        internal static TLTiffCalibration fromBytes(byte[] bytes)
        {
            return new TLTiffCalibration(CalibrationKit.IO.calibrationInfo(XElement.Parse(Encoding.UTF8.GetString(bytes))));
        }
    }

}
