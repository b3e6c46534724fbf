/*
 * A Lane whose molecular-weight unit label is a fixed string.
 */
namespace CALTADEX.Port.D
{
    class RLane : Lane
    {
        internal string GetMWUnitType()
        {
            return "Molecular Weight";
        }

        public RLane()
        {
        }
    };
}
