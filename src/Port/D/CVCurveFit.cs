using System;
using System.Linq;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// CVCurveFit - class derived from CCurveFit to do outlier removal
    /// </summary>
    class CVCurveFit : CCurveFit
    {
        /// <summary>
        /// Absolute tolerance of 1e-5, so values near zero compare equal even when their ratio is
        /// large.
        /// </summary>
        public static bool FLOATS_EQUAL(double a, double b)
        { // assumes error of 1e-5 OK

            return (Math.Abs(a - b) < 1e-5);

        }
        /// <summary>
        /// CVCurveFit - Fit method overloads the base fit method to do outlier removal
        /// </summary>
        /// <param name="usFitType">fitting method to use</param>
        /// <param name="pdFinalErr">returned average error</param>
        /// <returns>result of the base fit</returns>
        public override bool Fit(int usFitType, out double pdFinalErr)
        {
            bool retVal = base.Fit(usFitType, out pdFinalErr);
            // Replaces the error from the base fit with the mean absolute error over all points,
            // outliers included. The return value still comes from the base fit.
            FindOutliers(out pdFinalErr);
            return retVal;	// return the value from the base Fit method
        }



        /// <summary>
        /// FindOutliers - method to mark sample points whose error is abnormally high relative to the average error
        /// </summary>
        /// <param name="pdFinalErr">returned average absolute error</param>
        protected bool FindOutliers(out double pdFinalErr)
        {
            // These checks never trigger, because new throws rather than returning null.
            double[] f_approxs = new double[m_wPtCount];
            if (f_approxs == null)
            {
                pdFinalErr = double.NaN;
                return false;
            }

            double[] f_errors = new double[m_wPtCount];
            if (f_errors == null)
            {
                pdFinalErr = double.NaN;
                return false;
            }
            // m_wPtCount of zero gives 0/0 = NaN; FLOATS_EQUAL is then false, the loop body never
            // runs, and NaN is returned.
            double total = 0.0f;

            for (int i = 0; i < m_wPtCount; i++)
            {
                f_approxs[i] = Predict(i, m_pdOptimalParams);      // what was outputted by the fit
                f_errors[i] = f_approxs[i] - m_pcptPoints[i].GetOutput();		// store the error
                total += Math.Abs(f_errors[i]);
            }
            double avg_error;
            avg_error = total / m_wPtCount;
            // With an average error near zero every ratio would blow up, so no point is flagged.
            if (!FLOATS_EQUAL(avg_error, 0.0f))
                for (int i = 0; i < m_wPtCount; i++)
                {
                    // Flags a point whose error exceeds m_dEta times the average; with an average
                    // of 2 and m_dEta 3, an error of 7 is flagged. Flags are only set here, never
                    // cleared, so a point flagged by an earlier fit stays flagged.
                    if (Math.Abs(f_errors[i] / avg_error) > m_dEta)
                    {// Yank out those points with abnormally high relative error
                        m_pcptPoints[i].SetOutlier(true);
                    }
                }
            pdFinalErr = avg_error;
            return true;
        }
    }
}
