/*
 * Holds a lookup table of curve values, one double per integer x index, filled from a caller array
 * by SetPoints. GetPoint checks bounds against m_nNumPoints, so out-of-range reads return 0
 * instead of throwing.
 */
namespace CALTADEX.Port.D
{
    class CCurve
    {
        protected double[] m_pPoints;//array of double lookup values for each X value
        protected int m_nNumPoints;	//number of elements in points array
        public CCurve()
        {
            m_pPoints = null;
            m_nNumPoints = 0;
        }

        public int GetNumPoints() { return m_nNumPoints; }
        public double[] GetPoints() { return m_pPoints; }
        public CCurve(int nNumPoints, double[] pdPoints)
        {
            m_pPoints = null;
            m_nNumPoints = 0;

            SetPoints(nNumPoints, pdPoints);
        }

        public void SetPoints(int nNumPoints, double[] pdPoints)
        {
            // A count below 1 returns early and keeps any earlier array and count, so a new CCurve
            // stays empty.
            if (nNumPoints < 1)
                return;
            m_pPoints = new double[nNumPoints];
            if (m_pPoints == null)
            {//error creating array for points
                m_nNumPoints = 0;
                return;
            }
            Alloc.memcpy(m_pPoints, pdPoints, nNumPoints);

            m_nNumPoints = nNumPoints;
        }

        public double GetPoint(int nIndex)
        {
            // Valid indexes run from 0 to m_nNumPoints-1; on a 5-point curve, index 5 or -1 gives
            // 0.
            if (nIndex < m_nNumPoints && nIndex > -1)
                return m_pPoints[nIndex];

            return 0;
        }

    }
}
