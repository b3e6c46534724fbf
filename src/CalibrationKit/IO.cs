using System.Xml.Linq;
using System.Xml.Serialization;

namespace CALTADEX.CalibrationKit
{
    public static class IO
    {
        /// <summary>
        /// Read a calibration from XML whose elements are named like the properties of CalibrationInfo
        /// </summary>
        public static CalibrationInfo calibrationInfo(XElement xml)
        {
            return (CalibrationInfo)new XmlSerializer(typeof(CalibrationInfo), new XmlRootAttribute(xml.Name.LocalName)).Deserialize(xml.CreateReader());
        }
    }
}
