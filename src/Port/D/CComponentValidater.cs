/*
 * Checks a fitted component's optimal height, mean and width against per-parameter bounds, keeping
 * its own copies of the minimum and maximum arrays passed to SetConstraints.
 */
namespace CALTADEX.Port.D
{
    class CComponentValidater
    {
        public CComponentValidater(int nNumParams, double[] pdMinValues, double[] pdMaxValues)
        {
            m_pdMinValues = null;
            m_pdMaxValues = null;

            SetConstraints(nNumParams, pdMinValues, pdMaxValues);
        }

        public bool SetConstraints(int nNumParams, double[] pdMinValues, double[] pdMaxValues)
        {
            // Rejects any count other than three, or a missing array, and keeps the previous
            // bounds; indices 0, 1 and 2 hold height, mean and width.
            if (nNumParams != NUMPARAMS || pdMinValues == null || pdMaxValues == null) return false;

            m_pdMinValues = new double[NUMPARAMS];
            m_pdMaxValues = new double[NUMPARAMS];

            for (int i = 0; i < NUMPARAMS; i++)
            {
                m_pdMinValues[i] = pdMinValues[i];
                m_pdMaxValues[i] = pdMaxValues[i];
            }

            return true;
        }

        public bool IsValid(CComponent component)
        {
            // Height is compared only with its minimum, so its maximum entry is stored but never
            // read here.
            if (component.GetOptimalHeight() < m_pdMinValues[0]) return false;

            if (component.GetOptimalMean() < m_pdMinValues[1] || component.GetOptimalMean() > m_pdMaxValues[1]) return false;

            if (component.GetOptimalWidth() < m_pdMinValues[2] || component.GetOptimalWidth() > m_pdMaxValues[2]) return false;

            return true;
        }

        private double[] m_pdMinValues;
        private double[] m_pdMaxValues;

        private const int NUMPARAMS = 3;
    };
}
