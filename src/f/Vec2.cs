namespace CALTADEX.f
{
    /// <summary>
    /// A point in image coordinates; x and y are properties so that JSON bodies read and write them.
    /// </summary>
    public struct Vec2
    {
        public Vec2(double x, double y)
        {
            this.x = x;
            this.y = y;
        }
        public double x { get; set; }
        public double y { get; set; }
        public static implicit operator Vec2(Vec2i p) => new Vec2(p.x, p.y);
        public static double distance(Vec2 a, Vec2 b)
        {
            return Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        }
    }
    /// <summary>
    /// A pixel position. A struct, so a copy added to a list keeps its values when the original changes.
    /// </summary>
    public struct Vec2i
    {
        public Vec2i(int x, int y)
        {
            this.x = x;
            this.y = y;
        }
        public int x { get; set; }
        public int y { get; set; }
        /// <summary>
        /// Truncates toward zero, as the pixel readers do.
        /// </summary>
        public static Vec2i pt(Vec2 p)
        {
            return new Vec2i((int)p.x, (int)p.y);
        }
        public static bool equal(Vec2i a, Vec2i b)
        {
            return a.x == b.x && a.y == b.y;
        }
    }
}
