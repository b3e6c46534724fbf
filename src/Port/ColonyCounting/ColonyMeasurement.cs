/*
 * Holds one colony's measurement as a value type, with volume, background and its level, area,
 * circularity, x and y, mean and slice.
 */
namespace CALTADEX.Port.ColonyCounting
{
    public struct ColonyMeasurement
    {
        public double volume { get; set; }
        public double background { get; set; }
        public double backgroundLevel { get; set; }
        public int area { get; set; }
        public double circularity { get; set; }
        public int x { get; set; }
        public int y { get; set; }
        public double mean { get; set; }
        public int slice { get; set; }
    }
}
