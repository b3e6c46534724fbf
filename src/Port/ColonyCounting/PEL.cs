/*
 * Plain mutable holder for x and y coordinates, an index and a distance.
 */
namespace CALTADEX.Port.ColonyCounting
{
    public class PEL
    {
        public int xCoord;
        public int yCoord;
        public int index;
        public int distance;

        /* empty constructor */
        public PEL() { }
    }
}
