using System;
using System.Linq;

namespace CALTADEX.Port.D
{
    public class CCurveFit
    {
        /* Constants used for calls to various operations */

        /* CCurveFit Operations */
        public const int CFIT_MIN = 1;
        public const int CFIT_MAX = 21;
        public const int CFIT_EXPONENTIAL = 1;
        public const int CFIT_QUADRATIC = 2;
        public const int CFIT_LINEAR = 3;
        public const int CFIT_MICHAELIS = 4;
        public const int CFIT_CUBICSPLINE = 5;
        public const int CFIT_LINEARLOG = 6;
        public const int CFIT_TRANS_LOGLIN = 7;
        public const int CFIT_TRANS_LOGQUAD = 8;
        public const int CFIT_QUADRATIC_ZERO = 9;
        public const int CFIT_LINEAR_ZERO = 10;
        public const int CFIT_TRANS_LOGLIN_ZERO = 11;
        public const int CFIT_TRANS_LOGQUAD_ZERO = 12;
        public const int CFIT_CUBICSPLINE_ZERO = 13;
        public const int CFIT_LAGRANGE_FIRST_ORDER = 14;
        public const int CFIT_LAGRANGE_FIRST_ORDER_ZERO = 15;
        public const int CFIT_LINEARLOG_ZERO = 16;
        public const int CFIT_GAUSSIAN = 17;
        public const int CFIT_MULTI_GAUSSIAN = 18;
        public const int CFIT_MULTI_CAUCHY = 19;
        public const int CFIT_MULTI_SKEW_GAUSSIAN = 20;
        public const int CFIT_MULTI_SKEW_CAUCHY = 21;

        public static readonly string CFIT_DESC_EXPONENTIAL = "exponential";
        public static readonly string CFIT_DESC_QUADRATIC = "quadratic";
        public static readonly string CFIT_DESC_LINEAR = "linear";
        public static readonly string CFIT_DESC_MICHAELIS = "michaelis";
        public static readonly string CFIT_DESC_CUBICSPLINE = "exponential";
        public static readonly string CFIT_DESC_LINEARLOG = "linearlog";
        public static readonly string CFIT_DESC_TRANS_LOGLIN = "trans_loglin";
        public static readonly string CFIT_DESC_TRANS_LOGQUAD = "trans_logquad";
        public static readonly string CFIT_DESC_QUADRATIC_ZERO = "exponential";
        public static readonly string CFIT_DESC_LINEAR_ZERO = "quadratic_zero";
        public static readonly string CFIT_DESC_TRANS_LOGLIN_ZERO = "trans_loglin_zero";
        public static readonly string CFIT_DESC_TRANS_LOGQUAD_ZERO = "exponential";
        public static readonly string CFIT_DESC_CUBICSPLINE_ZERO = "cubicspline_zero";
        public static readonly string CFIT_DESC_LAGRANGE_FIRST_ORDER = "lagrange_first_order";
        public static readonly string CFIT_DESC_LAGRANGE_FIRST_ORDER_ZERO = "lagrange_first_order_zero";
        public static readonly string CFIT_DESC_LINEARLOG_ZERO = "linearlog_zero";
        public static readonly string CFIT_DESC_GAUSSIAN = "gaussian";
        public static readonly string CFIT_DESC_MULTI_GAUSSIAN = "multiple_gaussian";
        public static readonly string CFIT_DESC_MULTI_CAUCHY = "multiple_cauchy";

        /* Curve interpolation constants (used to annotate curve points) */
        public const int INTERPOLATED = 0;
        public const int ENTERED = 1;
        public const int EXTRAPOLATED = 2;

        /* some constants useful to colony count controls */
        public const int CFD_CURVE = 0x00000001;
        public const int CFD_VALIDPOINTS = 0x00000002;
        public const int CFD_OUTLIERPOINTS = 0x00000004;
        /// <summary>
        /// CFD_ALLPOINTS is valid plus outlier points (2 | 4 = 6), and CFD_ALL adds the curve for a
        /// value of 7.
        /// </summary>
        public const int CFD_ALLPOINTS = 0x00000006;
        public const int CFD_ALL = CFD_CURVE | CFD_ALLPOINTS;

        /* Non-linear fitting parameters */
        public const int ITBOUND = 10;
        public const int MAX_ITERATIONS = 256;
        public const double MAX_DAMPING = 1.0e+6;
        public const double INCREMENT = 1.0e-3;

        public double[] m_pdOptimalParams;     /* optimally calculated parameters */

        public CList<double> m_ParamList = new CList<double>();         /* list of doubles used as parameters */

        public CCurvePt[] m_pcptPoints;          /* an array of points */
        public int m_wPtCount;               /* the number of points in the array */

        public int m_usFitType;               /* the type of fit to be performed */

        public int m_iNofParams;              /* the number of fit parameters */
        public double[] m_pdFitParams;         /* Initial values of fit params */
        public double[] m_pdLowerParams;       /* Low range of fit params      */
        public double[] m_pdUpperParams;       /* High range of fit params     */

        public double m_dEpsConvergence; /* cutoff on dif between adjacent RSquareds*/
        public double m_dEpsAngle;       /* Specify angle between 2 vectors          */
        public double m_dEta;            /* Search scale factor.                     */

        public double m_dFinalSquareSum; /* R Squared value of best fit */

        public double[] m_ppdBas;        /* basis matrix used by the search */
        private FITSTATUS m_sFitStatus;  /* validity and quality of the current fit */

        public CCurveFit()
        {
            m_pcptPoints = null;
            m_wPtCount = 0;
            m_iNofParams = 0;
            m_pdFitParams = null;
            m_pdLowerParams = null;
            m_pdUpperParams = null;
            m_pdOptimalParams = null;
            m_usFitType = 0;
            m_dEpsConvergence = 1.0e-5;
            m_dEpsAngle = 1.0E-10;
            m_dEta = 2.0;
            m_sFitStatus.bFitIsValid = false;
            m_sFitStatus.bFitIsOld = true;
            m_sFitStatus.dRSquared = 0.0;
        }


        public bool IsFitValid() { return m_sFitStatus.bFitIsValid; }
        public bool IsFitOld() { return m_sFitStatus.bFitIsOld; }
        public void GetFitStatus(out FITSTATUS pfs) { pfs=m_sFitStatus; }
        public void SetFitStatus(FITSTATUS pfs) { m_sFitStatus = pfs; }

        public CCurvePt[] GetPoints() { return m_pcptPoints; }

        /* Initializes the curve image and sets up the sample points.
         *
         * Accepts : p_pcptPoints - a ptr to an array of CCurvePt structs that
         *                            represents an array of data points
         *           w_ptCount - the number of point in the array
         * Returns : Nothing
         * Externals : curve_image - the curve image initialized and updated
         */

        public CCurveFit(CCurvePt[] pcptPoints, int wPtCount)
        {
            m_pcptPoints = new CCurvePt[wPtCount];
            // The array is created just above, so the count is always wPtCount here.
            m_wPtCount = ((m_pcptPoints != null) ? wPtCount : 0);
            m_iNofParams = 0;
            m_pdFitParams = null;
            m_pdLowerParams = null;
            m_pdUpperParams = null;
            m_pdOptimalParams = null;
            m_usFitType = 0;
            m_dEpsConvergence = 1.0E-5;
            m_dEpsAngle = 1.0E-10;
            m_dEta = 2.0;

            if (m_pcptPoints != null)
            {
                m_wPtCount = wPtCount;
                Alloc.memcpypts(m_pcptPoints, pcptPoints, m_wPtCount);
            }
            else { m_wPtCount = 0; }
            m_sFitStatus.bFitIsValid = false;
            m_sFitStatus.bFitIsOld = true;
            m_sFitStatus.dRSquared = 0.0;
        }

        /* Returns the current fit type.
         *
         * Accepts : Nothing
         * Returns : m_usFitType - the current fit type
         * Externals : m_usFitType
         */

        int GetFitType() { return m_usFitType; }

        /* Copies the sample points and the fit state of another curve fitter
         * into this one.
         *
         * Accepts : src - the curve fitter to copy from
         * Returns : this object
         */
        public CCurveFit copy(CCurveFit src)
        {
            m_pcptPoints = null;
            m_wPtCount = src.m_wPtCount;
            if (m_wPtCount > 0)
            {
                m_pcptPoints = new CCurvePt[m_wPtCount];
            }

            for (int i = 0; i < m_wPtCount; i++)
            {
                m_pcptPoints[i] = src.m_pcptPoints[i];
            }

            FITSTATUS fs;
            src.GetFitStatus(out fs);
            int fitType = src.GetFitType();
            double[] params_ = new double[3];
            src.GetOptimalParameters(params_, 3);

            // Clearing the parameters first lets ReadInCurveParamsFromFile take the source's type,
            // status and values.
            m_pdOptimalParams = null;
            ReadInCurveParamsFromFile(fitType, fs, params_);

            return this;
        }

        /* Sorts the sample points by ascending input value.
         *
         * Accepts : Nothing
         * Returns : Nothing
         * Externals : m_pcptPoints is reordered
         */
        public void SortPairs()
        {
            // Does nothing when there are no points.
            if (m_pcptPoints == null || m_wPtCount == 0) { return; }

            // Insertion sort on input value. Points with equal inputs keep their relative order.
            for (int i = 1; i < m_wPtCount; i++)
            {
                CCurvePt w_pt = m_pcptPoints[i];
                double d_key = w_pt.GetInput();
                int j = i - 1;
                while (j >= 0 && m_pcptPoints[j].GetInput() > d_key)
                {
                    m_pcptPoints[j + 1] = m_pcptPoints[j];
                    j--;
                }
                m_pcptPoints[j + 1] = w_pt;
            }
        }

        /* Calculates the partial derivatives of the fit function with respect
         * to each parameter at a sample point by central differences.
         *
         * Accepts : iPos - the sample point
         *           pdCurrentParams - the parameters to differentiate at
         *           pdDiff - where to put the derivatives
         */
        public void Derivative(int iPos, double[] pdCurrentParams, double[] pdDiff)
        {
            // Central differences, one parameter at a time: (f(p + h) − f(p − h)) / 2h.
            double[] pdUp = new double[m_iNofParams];
            double[] pdDown = new double[m_iNofParams];
            Alloc.memcpy<double>(pdUp, pdCurrentParams, m_iNofParams);
            Alloc.memcpy<double>(pdDown, pdCurrentParams, m_iNofParams);

            for (int i = 0; i < m_iNofParams; i++)
            {
                double d_param = pdCurrentParams[i];
                // The step is relative to the parameter, or an absolute 1e-3 when the parameter is
                // zero at float precision. For a parameter of 50 the step is 0.05; for 0 it is
                // 0.001. A zero step would divide by zero.
                double d_step = CVCurveFit.FLOATS_EQUAL((float)d_param, 0.0) ? INCREMENT : INCREMENT * d_param;

                pdUp[i] = d_param + d_step;
                pdDown[i] = d_param - d_step;

                double d_high = Predict(iPos, pdUp);
                double d_low = Predict(iPos, pdDown);
                pdDiff[i] = (d_high - d_low) / 2.0 / d_step;

                // The perturbed entry is put back before the next parameter, so each derivative
                // moves only one parameter.
                pdUp[i] = d_param;
                pdDown[i] = d_param;
            }
        }

        /* Orthogonalises the basis matrix by Jacobi rotations and calculates
         * the norms of its columns.
         *
         * Accepts : pdEig - where to put the column norms
         * Externals : m_ppdBas is rotated and normalised
         */
        public void Decompose(double[] pdEig)
        {
            // Orthogonalises the columns of the scaled normal matrix with one-sided Jacobi
            // rotations. The loop ends after a full run of n(n-1)/2 pairs with no rotation, or
            // after ITBOUND sweeps, whichever comes first. With n = 3 that is 3 quiet pairs in a
            // row or 10 sweeps. With n = 1 there are no pairs and no rotation happens.
            int n = m_iNofParams;
            int iSweep = 0;
            // iPairs is the number of column pairs checked per sweep. For n = 4 this is 6.
            int iPairs = n * (n - 1) / 2;
            int iRemaining = iPairs;

            do
            {
                iSweep++;
                for (int p = 0; p < n - 1; p++)
                {
                    for (int q = p + 1; q < n; q++)
                    {
                        double d_alpha = 0.0, d_beta = 0.0, d_gamma = 0.0;
                        for (int k = 0; k < n; k++)
                        {
                            double d_colP = m_ppdBas[k * n + p];
                            double d_colQ = m_ppdBas[k * n + q];
                            d_alpha += d_colP * d_colQ;
                            d_beta += d_colP * d_colP;
                            d_gamma += d_colQ * d_colQ;
                        }

                        double d_norm = Math.Sqrt(d_beta * d_gamma);
                        double d_cosAngle = (d_norm > 0.0) ? Math.Abs(d_alpha / d_norm) : 0.0;

                        // Doubling alpha makes tan(2θ) = 2·alpha / (beta − gamma), the angle that
                        // makes columns p and q orthogonal.
                        d_alpha += d_alpha;
                        double d_diff = d_beta - d_gamma;

                        // A pair is rotated when its columns are not yet orthogonal within
                        // m_dEpsAngle. It is also rotated when column q is longer than column p,
                        // so each sweep pushes the larger norms toward the lower column indices.
                        if (d_cosAngle > m_dEpsAngle || d_diff < 0.0)
                        {
                            double d_ratio, d_cos, d_sin, d_tmp;
                            // Dividing the smaller magnitude by the larger keeps the ratio at or
                            // below 1. This avoids overflow and a divide by zero when one of the
                            // two terms is 0.
                            if (Math.Abs(d_diff) >= Math.Abs(d_alpha))
                            {
                                d_ratio = Math.Abs(d_alpha / d_diff);
                                d_cos = 1.0 / Math.Sqrt(1.0 + d_ratio * d_ratio);
                                d_sin = d_ratio * d_cos;
                            }
                            else
                            {
                                d_ratio = Math.Abs(d_diff / d_alpha);
                                d_sin = 1.0 / Math.Sqrt(1.0 + d_ratio * d_ratio);
                                d_cos = d_sin * d_ratio;
                            }
                            // Half-angle step: this turns cos(2θ) and sin(2θ) into cos θ and sin
                            // θ.
                            d_cos = Math.Sqrt((1.0 + d_cos) / 2.0);
                            d_sin /= 2.0 * d_cos;

                            // When column q is the longer one, swapping sine and cosine rotates by
                            // the complementary angle, so the longer column ends up in slot p.
                            if (d_diff < 0.0)
                            {
                                d_tmp = d_cos;
                                d_cos = d_sin;
                                d_sin = d_tmp;
                            }
                            if (d_alpha < 0.0) { d_sin = -d_sin; }

                            /* rotate the two columns */
                            for (int k = 0; k < n; k++)
                            {
                                d_tmp = m_ppdBas[k * n + p];
                                m_ppdBas[k * n + p] = m_ppdBas[k * n + q] * d_sin + d_tmp * d_cos;
                                m_ppdBas[k * n + q] = m_ppdBas[k * n + q] * d_cos - d_tmp * d_sin;
                            }
                            // Any rotation restarts the count. A sweep ends only after every pair
                            // has been seen in a row without needing a rotation.
                            iRemaining = iPairs;
                        }
                        else
                        {
                            iRemaining--;
                        }
                    }
                }
            } while (iRemaining > 0 && iSweep < ITBOUND);

            /* column norms */
            for (int j = 0; j < n; j++)
            {
                // The rotated columns are orthogonal, so their lengths serve as the eigenvalue
                // estimates of the symmetric scaled matrix. Find divides by these values.
                pdEig[j] = 0.0;
                for (int k = 0; k < n; k++)
                {
                    pdEig[j] += m_ppdBas[k * n + j] * m_ppdBas[k * n + j];
                }
                pdEig[j] = Math.Sqrt(pdEig[j]);
            }

            /* normalise the columns */
            for (int j = 0; j < n; j++)
            {
                // A zero-length column is left as it is, so the division never sees a zero norm.
                if (!CVCurveFit.FLOATS_EQUAL(pdEig[j], 0.0))
                {
                    for (int k = 0; k < n; k++)
                    {
                        m_ppdBas[k * n + j] /= pdEig[j];
                    }
                }
            }
        }

        /* Builds the normal equations around the current parameters and
         * decomposes their scaled matrix.
         *
         * Accepts : pdCurrentParams - the current parameters
         *           pdDScale - where to put the scaling factors
         *           pdEig - where to put the eigen values
         *           pdGrad - where to put the gradient
         * Returns : Bool - TRUE if no parameter has a zero scale
         */
        public bool Explore(double[] pdCurrentParams, double[] pdDScale, double[] pdEig, double[] pdGrad)
        {
            // Builds the Gauss-Newton normal matrix JᵀJ and the gradient Jᵀr at the current
            // parameters, where r = predicted − measured. It then decomposes the matrix after
            // scaling it to unit diagonal.
            int n = m_iNofParams;
            double[] pdDiff = new double[n];
            double[][] ppdAlpha = new double[n][];
            double[][] ppdScaled = new double[n][];
            for (int i = 0; i < n; i++)
            {
                ppdAlpha[i] = new double[n];
                ppdScaled[i] = new double[n];
            }

            bool bValid = true;

            for (int i = 0; i < n; i++)
            {
                // Only the upper triangle is summed here. It is mirrored into the lower triangle
                // after the loop.
                for (int j = i; j < n; j++)
                {
                    ppdAlpha[i][j] = 0.0;
                }
                pdGrad[i] = 0.0;
            }

            for (int k = 0; k < m_wPtCount; k++)
            {
                Derivative(k, pdCurrentParams, pdDiff);
                for (int i = 0; i < n; i++)
                {
                    for (int j = i; j < n; j++)
                    {
                        ppdAlpha[i][j] += pdDiff[i] * pdDiff[j];
                    }
                    // Residual sign is predicted minus measured. Find steps against this gradient.
                    pdGrad[i] += pdDiff[i] * (Predict(k, pdCurrentParams) - m_pcptPoints[k].GetOutput());
                }
            }

            for (int i = 0; i < n; i++)
            {
                // The scale is the root of the diagonal, the size of that parameter's column of J.
                // A zero means the parameter has no effect on any point. The scaled matrix would
                // then divide by zero, so the step is refused and the search treats the pass as
                // not explored.
                pdDScale[i] = Math.Sqrt(ppdAlpha[i][i]);
                if (CVCurveFit.FLOATS_EQUAL(pdDScale[i], 0.0))
                {
                    bValid = false;
                }
                for (int j = 0; j < i; j++)
                {
                    ppdAlpha[i][j] = ppdAlpha[j][i];
                }
            }

            if (bValid)
            {
                for (int i = 0; i < n; i++)
                {
                    for (int j = i; j < n; j++)
                    {
                        // Dividing by both scales gives a matrix with ones on its diagonal. One
                        // damping value then acts the same on every parameter, whatever its units.
                        ppdScaled[i][j] = ppdAlpha[i][j] / pdDScale[i] / pdDScale[j];
                        ppdScaled[j][i] = ppdScaled[i][j];
                    }
                }

                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < n; j++)
                    {
                        m_ppdBas[i * n + j] = ppdScaled[i][j];
                    }
                }

                Decompose(pdEig);
            }

            return bValid;
        }

        /* Calculates a new set of parameters from the decomposition using the
         * given damping factor.
         *
         * Accepts : pdCurrentParams - the current parameters
         *           pdNewParams - where to put the new parameters
         *           dDampFactor - the damping factor
         *           pdDScale, pdEig, pdGrad - results of Explore()
         */
        public void Find(double[] pdCurrentParams, double[] pdNewParams, double dDampFactor, double[] pdDScale, double[] pdEig, double[] pdGrad)
        {
            // Builds the damped inverse (S·(V·(E + λ)·Vᵀ)·S)⁻¹ from the decomposition in m_ppdBas.
            // It then takes a step against the gradient: new = current − inverse·grad.
            int n = m_iNofParams;
            double[][] ppdInverse = new double[n][];
            for (int i = 0; i < n; i++)
            {
                ppdInverse[i] = new double[n];
            }

            for (int i = 0; i < n; i++)
            {
                for (int j = 0; j < n; j++)
                {
                    double d_sum = 0.0;
                    for (int k = 0; k < n; k++)
                    {
                        // With positive damping every eigen direction is used, since E + λ > 0.
                        // With zero damping, directions whose eigenvalue is 1e-6 or below are
                        // dropped, which gives a pseudo-inverse instead of dividing by a near-zero
                        // value. A negative damping adds nothing.
                        if (dDampFactor > 0.0 || (CVCurveFit.FLOATS_EQUAL(dDampFactor, 0.0) && pdEig[k] > 1.0e-6))
                        {
                            d_sum += m_ppdBas[i * n + k] * m_ppdBas[j * n + k] / pdDScale[i] / pdDScale[j] / (pdEig[k] + dDampFactor);
                        }
                    }
                    // The inverse is symmetric, so each entry is written to both (i, j) and (j,
                    // i).
                    ppdInverse[i][j] = ppdInverse[j][i] = d_sum;
                }
            }

            for (int i = 0; i < n; i++)
            {
                double d_step = 0.0;
                for (int j = 0; j < n; j++)
                {
                    d_step -= ppdInverse[i][j] * pdGrad[j];
                }
                pdNewParams[i] = pdCurrentParams[i] + d_step;
            }
        }

        /* Checks that all parameters lie strictly between their bounds. */
        public bool Inside(double[] pdNewParams)
        {
            // Bounds are strict: a parameter equal to its lower or upper limit counts as outside.
            for (int i = 0; i < m_iNofParams; i++)
            {
                if (pdNewParams[i] >= m_pdUpperParams[i] || pdNewParams[i] <= m_pdLowerParams[i])
                {
                    return false;
                }
            }
            return true;
        }

        /* Calculates the fit function at a sample point for a set of parameters.
         *
         * Accepts : wPos - the sample point
         *           pdCurrentParams - the parameters to use
         * Returns : double - the function value
         */
        public double Predict(int wPos, double[] pdCurrentParams)
        {
            double d_output = 0.0;
            double d_input = m_pcptPoints[wPos].GetInput();

            // Evaluates the model on a stored, possibly rescaled, sample point. The log-linear
            // types are evaluated as plain lines here because their outputs were already logged.
            // An unlisted type gives 0.
            switch (m_usFitType)
            {
                case CFIT_EXPONENTIAL:
                    d_output = pdCurrentParams[0] * Math.Exp(d_input * pdCurrentParams[1]) + pdCurrentParams[2];
                    break;
                case CFIT_QUADRATIC:
                case CFIT_TRANS_LOGQUAD:
                    d_output = d_input * d_input * pdCurrentParams[0] + d_input * pdCurrentParams[1] + pdCurrentParams[2];
                    break;
                case CFIT_QUADRATIC_ZERO:
                case CFIT_TRANS_LOGQUAD_ZERO:
                    d_output = d_input * d_input * pdCurrentParams[0] + d_input * pdCurrentParams[1];
                    break;
                case CFIT_LINEAR:
                case CFIT_LINEARLOG:
                case CFIT_TRANS_LOGLIN:
                    d_output = d_input * pdCurrentParams[0] + pdCurrentParams[1];
                    break;
                case CFIT_LINEAR_ZERO:
                case CFIT_TRANS_LOGLIN_ZERO:
                case CFIT_LINEARLOG_ZERO:
                    d_output = d_input * pdCurrentParams[0];
                    break;
                case CFIT_MICHAELIS:
                    d_output = pdCurrentParams[0] * d_input / (d_input + pdCurrentParams[1]) + pdCurrentParams[2];
                    break;
                case CFIT_GAUSSIAN:
                    d_output = pdCurrentParams[0] * Math.Exp(-Math.Pow(d_input - pdCurrentParams[1], 2.0) / Math.Pow(pdCurrentParams[2], 2.0));
                    break;
                case CFIT_MULTI_GAUSSIAN:
                    d_output = 0.0;
                    for (int i = 0; i < m_iNofParams; i += 3)
                    {
                        double d_exponent = -Math.Pow(d_input - pdCurrentParams[i + 1], 2.0) / Math.Pow(pdCurrentParams[i + 2], 2.0);
                        double d_term = 0.0;
                        /* avoid underflow */
                        if (d_exponent > -300.0)
                        {
                            d_term = Math.Exp(d_exponent);
                        }
                        d_output += pdCurrentParams[i] * d_term;
                    }
                    break;
                case CFIT_MULTI_CAUCHY:
                    d_output = 0.0;
                    // Four parameters per Cauchy peak. The parameter count is expected to be a
                    // multiple of 4.
                    for (int i = 0; i < m_iNofParams; i += 4)
                    {
                        d_output += pdCurrentParams[i] / (pdCurrentParams[i + 1] + Math.Pow((d_input - pdCurrentParams[i + 2]) / pdCurrentParams[i + 3], 2.0));
                    }
                    break;
            }

            return d_output;
        }

        /* Returns the predicted output for an input value. */
        public double Prediction(double dInValue)
        {
            double d_output;
            Predict(out d_output, dInValue);
            return d_output;
        }

        /* Calculates the output for an input value from the optimal parameters.
         *
         * Accepts : pdOutValue - where to put the output value
         *           dInValue - the input value
         * Returns : Bool - TRUE if successful
         */
        public bool Predict(out double pdOutValue, double dInValue)
        {
            pdOutValue = double.NaN;

            switch (m_usFitType)
            {
                case CFIT_EXPONENTIAL:
                    if (m_iNofParams < 3) { return false; }
                    pdOutValue = m_pdOptimalParams[0] * Math.Exp(dInValue * m_pdOptimalParams[1]) + m_pdOptimalParams[2];
                    break;
                case CFIT_QUADRATIC:
                case CFIT_TRANS_LOGQUAD:
                    if (m_iNofParams < 3) { return false; }
                    pdOutValue = dInValue * dInValue * m_pdOptimalParams[0] + dInValue * m_pdOptimalParams[1] + m_pdOptimalParams[2];
                    break;
                case CFIT_QUADRATIC_ZERO:
                case CFIT_TRANS_LOGQUAD_ZERO:
                    if (m_iNofParams < 2) { return false; }
                    pdOutValue = dInValue * dInValue * m_pdOptimalParams[0] + dInValue * m_pdOptimalParams[1];
                    break;
                case CFIT_LINEAR:
                case CFIT_TRANS_LOGLIN:
                    if (m_iNofParams < 2) { return false; }
                    pdOutValue = dInValue * m_pdOptimalParams[0] + m_pdOptimalParams[1];
                    break;
                case CFIT_LINEAR_ZERO:
                case CFIT_TRANS_LOGLIN_ZERO:
                    if (m_iNofParams < 1) { return false; }
                    pdOutValue = dInValue * m_pdOptimalParams[0];
                    break;
                case CFIT_LINEARLOG:
                    if (m_iNofParams < 2) { return false; }
                    // The log fits were solved for ln(y), so the prediction is exponentiated back
                    // to raw output units.
                    pdOutValue = Math.Exp(dInValue * m_pdOptimalParams[0] + m_pdOptimalParams[1]);
                    break;
                case CFIT_LINEARLOG_ZERO:
                    if (m_iNofParams < 1) { return false; }
                    pdOutValue = Math.Exp(dInValue * m_pdOptimalParams[0]);
                    break;
                case CFIT_MICHAELIS:
                    if (m_iNofParams < 3) { return false; }
                    pdOutValue = m_pdOptimalParams[0] * dInValue / (dInValue + m_pdOptimalParams[1]) + m_pdOptimalParams[2];
                    break;
                case CFIT_CUBICSPLINE:
                case CFIT_CUBICSPLINE_ZERO:
                    pdOutValue = CalculateIndivSplinePoint(dInValue);
                    break;
                case CFIT_LAGRANGE_FIRST_ORDER:
                case CFIT_LAGRANGE_FIRST_ORDER_ZERO:
                    pdOutValue = CalculateIndivLagrangeFirstOrder(dInValue);
                    break;
                case CFIT_GAUSSIAN:
                    if (m_iNofParams < 3) { return false; }
                    pdOutValue = m_pdOptimalParams[0] * Math.Exp(-Math.Pow(dInValue - m_pdOptimalParams[1], 2.0) / Math.Pow(m_pdOptimalParams[2], 2.0));
                    break;
                case CFIT_MULTI_GAUSSIAN:
                    if (m_iNofParams < 3) { return false; }
                    pdOutValue = 0.0;
                    // Multi-Gaussian parameters come in groups of three: amplitude, centre and
                    // width. A trailing partial group is ignored.
                    for (int i = 0; i + 2 < m_iNofParams; i += 3)
                    {
                        pdOutValue += m_pdOptimalParams[i] * Math.Exp(-Math.Pow(dInValue - m_pdOptimalParams[i + 1], 2.0) / Math.Pow(m_pdOptimalParams[i + 2], 2.0));
                    }
                    break;
                case CFIT_MULTI_CAUCHY:
                    if (m_iNofParams < 4) { return false; }
                    pdOutValue = 0.0;
                    // Multi-Cauchy parameters come in groups of four. A trailing partial group is
                    // ignored.
                    for (int i = 0; i + 3 < m_iNofParams; i += 4)
                    {
                        pdOutValue += m_pdOptimalParams[i] / (m_pdOptimalParams[i + 1] + Math.Pow((dInValue - m_pdOptimalParams[i + 2]) / m_pdOptimalParams[i + 3], 2.0));
                    }
                    break;
                default:
                    return false;
            }

            return true;
        }

        /* Returns TRUE if the current fit type is forced through the origin. */
        public bool CurveThroughZero()
        {
            // True for the types whose model or interpolation is forced through the origin.
            switch (m_usFitType)
            {
                case CFIT_QUADRATIC_ZERO:
                case CFIT_LINEAR_ZERO:
                case CFIT_TRANS_LOGLIN_ZERO:
                case CFIT_TRANS_LOGQUAD_ZERO:
                case CFIT_CUBICSPLINE_ZERO:
                case CFIT_LAGRANGE_FIRST_ORDER_ZERO:
                case CFIT_LINEARLOG_ZERO:
                    return true;
                default:
                    return false;
            }
        }

        /* Returns the sum of the squared errors over all sample points. */
        public double CalcSquareSum(double[] pdCurrentParams)
        {
            double d_sum = 0.0;

            for (int i = 0; i < m_wPtCount; i++)
            {
                double d_err = Predict(i, pdCurrentParams) - m_pcptPoints[i].GetOutput();
                if (!CVCurveFit.FLOATS_EQUAL(d_err, 0.0))
                {
                    d_sum += d_err * d_err;
                }
            }

            return d_sum;
        }

        /* Returns TRUE if the change between two square sums is still larger
         * than the convergence cutoff.
         */
        public bool Significant(double[] pdParams1, double[] pdParams2, double dSquare1, double dSquare2)
        {
            // A zero previous square sum means an exact fit, so there is nothing left to improve.
            // This also keeps the ratio from dividing by zero.
            if (CVCurveFit.FLOATS_EQUAL(dSquare1, 0.0)) { return false; }

            // Relative change. With sums of 200 and 199.999, |1 − 199.999/200| = 5e-6, which is
            // below the 1e-5 default and ends the search.
            return Math.Abs(1.0 - dSquare2 / dSquare1) > m_dEpsConvergence;
        }

        /* Calculates the RSquared value of the fit and converts the optimal
         * parameters back to the unscaled data.
         *
         * Accepts : dXscale, dYscale - the rescaling factors used
         *           pdFinalErr - where to put the RSquared value
         * Returns : Bool - TRUE
         */
        public bool FinalOutput(double dXscale, double dYscale, out double pdFinalErr)
        {
            // R² = 1 − SSres / SStot. This is computed on the points while they are still
            // rescaled, before the parameters are unscaled. For the log fits it is measured on
            // ln(output).
            double d_ssRes = 0.0;
            double d_ssTot = 0.0;
            double d_mean = 0.0;

            for (int i = 0; i < m_wPtCount; i++)
            {
                d_mean += m_pcptPoints[i].GetOutput();
            }
            // The mean divides by m_wPtCount, so this needs at least one point. FitN ensures that.
            d_mean /= m_wPtCount;

            for (int i = 0; i < m_wPtCount; i++)
            {
                double d_pred = Predict(i, m_pdOptimalParams);
                d_ssRes += Math.Pow(m_pcptPoints[i].GetOutput() - d_pred, 2.0);
                d_ssTot += Math.Pow(m_pcptPoints[i].GetOutput() - d_mean, 2.0);
            }

            // When all outputs are equal, SStot is zero and R² is reported as 1 instead of
            // dividing by zero.
            if (CVCurveFit.FLOATS_EQUAL(d_ssTot, 0.0))
            {
                pdFinalErr = 1.0;
            }
            else
            {
                pdFinalErr = 1.0 - d_ssRes / d_ssTot;
            }

            /* undo the rescaling */
            switch (m_usFitType)
            {
                case CFIT_EXPONENTIAL:
                    m_pdOptimalParams[0] /= dYscale;
                    // For the exponential, e^(b'·x') = e^(b'·sx·x), so the rate is multiplied by
                    // sx and not divided by sy.
                    m_pdOptimalParams[1] *= dXscale;
                    m_pdOptimalParams[2] /= dYscale;
                    break;
                case CFIT_QUADRATIC:
                case CFIT_TRANS_LOGQUAD:
                    // The quadratic term carries x'², so it picks up sx².
                    m_pdOptimalParams[0] *= dXscale * dXscale / dYscale;
                    m_pdOptimalParams[1] *= dXscale / dYscale;
                    m_pdOptimalParams[2] /= dYscale;
                    break;
                case CFIT_QUADRATIC_ZERO:
                case CFIT_TRANS_LOGQUAD_ZERO:
                    m_pdOptimalParams[0] *= dXscale * dXscale / dYscale;
                    m_pdOptimalParams[1] *= dXscale / dYscale;
                    break;
                case CFIT_LINEAR:
                case CFIT_LINEARLOG:
                case CFIT_TRANS_LOGLIN:
                    m_pdOptimalParams[0] *= dXscale / dYscale;
                    m_pdOptimalParams[1] /= dYscale;
                    break;
                case CFIT_LINEAR_ZERO:
                case CFIT_TRANS_LOGLIN_ZERO:
                case CFIT_LINEARLOG_ZERO:
                    m_pdOptimalParams[0] *= dXscale / dYscale;
                    break;
            }

            return true;
        }

        /* Performs the damped least-squares search for the optimal parameters
         * starting from m_pdFitParams.
         *
         * Returns : Bool - TRUE if a fit was found
         * Externals : m_pdOptimalParams, m_dFinalSquareSum
         */
        public bool Search()
        {
            // Damped least-squares search. Each pass raises the damping by tenfold steps from its
            // current value until a trial step stays inside the bounds and lowers the square sum.
            // The pass fails once damping passes MAX_DAMPING.
            bool bImproved;
            int iIteration = 0;
            // The starting damping is 1e-3 and it carries over from pass to pass.
            double dDamping = INCREMENT;

            // No parameters have been set, so there is nothing to search.
            if (m_iNofParams == 0) { return false; }

            double[] pdCurrent = new double[m_iNofParams];
            double[] pdPrevious = new double[m_iNofParams];
            double[] pdTrial = new double[m_iNofParams];
            double[] pdEig = new double[m_iNofParams];
            double[] pdGrad = new double[m_iNofParams];
            double[] pdDScale = new double[m_iNofParams];

            Alloc.memcpy<double>(pdCurrent, m_pdFitParams, m_iNofParams);

            double dSquare = CalcSquareSum(pdCurrent);
            double dPrevSquare = dSquare;
            double dTrialSquare = 0.0;
            bool bExplored = false;

            do
            {
                bImproved = false;
                bExplored = Explore(pdCurrent, pdDScale, pdEig, pdGrad);
                iIteration++;

                if (bExplored)
                {
                    // A successful trial divides the damping by 100. The for-loop increment then
                    // multiplies it by 10 once more before the loop exits. The net effect of a
                    // success is a tenfold drop. For example, 1e-3 goes to 1e-5 and then to 1e-4
                    // for the next pass.
                    for (; dDamping <= MAX_DAMPING && !bImproved; dDamping *= 10.0)
                    {
                        Find(pdCurrent, pdTrial, dDamping, pdDScale, pdEig, pdGrad);
                        if (Inside(pdTrial))
                        {
                            dTrialSquare = CalcSquareSum(pdTrial);
                            // Only strict improvements are accepted. An equal square sum counts as
                            // no progress.
                            if (dTrialSquare < dSquare)
                            {
                                // The previous parameters and square sum are kept only for the
                                // convergence test in Significant.
                                Alloc.memcpy<double>(pdPrevious, pdCurrent, m_iNofParams);
                                Alloc.memcpy<double>(pdCurrent, pdTrial, m_iNofParams);
                                dPrevSquare = dSquare;
                                dSquare = dTrialSquare;
                                dDamping /= 100.0;
                                bImproved = true;
                            }
                        }
                    }
                }
            } while (iIteration < MAX_ITERATIONS && bImproved && Significant(pdPrevious, pdCurrent, dPrevSquare, dSquare));

            if (bImproved)
            {
                // After a successful final pass, Explore runs again at the final parameters. This
                // leaves m_ppdBas and the scale arrays describing the returned point.
                Explore(pdCurrent, pdDScale, pdEig, pdGrad);
            }

            // m_pdOptimalParams must already hold m_iNofParams entries. SetFunctionParameters
            // allocates it.
            Alloc.memcpy<double>(m_pdOptimalParams, pdCurrent, m_iNofParams);
            m_dFinalSquareSum = dSquare;

            // A square sum below 1e-3 in rescaled units counts as a fit, even when the last pass
            // found no better step.
            if (dSquare < INCREMENT) { return true; }

            return bImproved;
        }

        /* This calculates the optimum parameters for the curve.  
         *
         * Accepts : pdFinalErr - where to put the RSquared value of the fit
         * Returns : Bool - TRUE if successful
         * Externals : none
         */
        public bool CalculateCurve(out double pdFinalErr)
        {


            /* nonlinear fit initialization */
            m_sFitStatus.bFitIsValid = false;
            m_sFitStatus.bFitIsOld = false;

            /* scrolling variables */
            int i;
            double w_y0,w_yn;

            /* initial values */
            double[] pdVals = null;
            bool[] pbZeroOut = new bool[m_wPtCount];

            int iSize = 0;
            POSITION<double> pos = null;

            /* In the case of a multi-gaussian, size the array appropriately */
            if (m_usFitType == CCurveFit.CFIT_MULTI_GAUSSIAN
                || m_usFitType == CCurveFit.CFIT_MULTI_CAUCHY)
            {
                // Multi-peak fits take as many start values as AddStartParam supplied. All other
                // types fit at most 3.
                pdVals = new double[m_ParamList.GetCount()];
            }
            else
                pdVals = new double[3];

            /* rescaling factors */
            double dXscale, dYscale, dSpread;

            /* Search for non-invertible cases for exponential, michaelis, Gaussian */
            switch (m_usFitType)
            {
                case CCurveFit.CFIT_EXPONENTIAL:
                    // The exponential rate guess is −ln|Δy| / Δx across the first and last points.
                    // The amplitude and offset start from fixed guesses.
                    pdVals[1] =
                        -Math.Log(Math.Abs(m_pcptPoints[m_wPtCount - 1].GetOutput() -
                                           m_pcptPoints[0].GetOutput())) /
                        (m_pcptPoints[m_wPtCount - 1].GetInput() -
                         m_pcptPoints[0].GetInput());
                    pdVals[0] = 500.0;
                    pdVals[2] = 20.0;
                    SetFunctionParameters(pdVals, 3);
                    break;
                case CCurveFit.CFIT_QUADRATIC:
                case CCurveFit.CFIT_TRANS_LOGQUAD:
                    pdVals[0] = 0.25;
                    // The linear term starts at a tenth of the slope of the last two points, and
                    // the curvature starts at 0.25. Both need at least two points with different
                    // inputs.
                    pdVals[1] = ((m_pcptPoints[m_wPtCount - 1].GetOutput() - m_pcptPoints[m_wPtCount - 2].GetOutput()) /
                        (m_pcptPoints[m_wPtCount - 1].GetInput() - m_pcptPoints[m_wPtCount - 2].GetInput())) / 10.0;
                    pdVals[2] = m_pcptPoints[m_wPtCount - 2].GetOutput();
                    SetFunctionParameters(pdVals, 3);
                    break;
                case CCurveFit.CFIT_QUADRATIC_ZERO:
                case CCurveFit.CFIT_TRANS_LOGQUAD_ZERO:
                    pdVals[0] = 0.25;
                    pdVals[1] = ((m_pcptPoints[m_wPtCount - 1].GetOutput() - m_pcptPoints[m_wPtCount - 2].GetOutput()) /
                        (m_pcptPoints[m_wPtCount - 1].GetInput() - m_pcptPoints[m_wPtCount - 2].GetInput())) / 10.0;
                    SetFunctionParameters(pdVals, 2);
                    break;
                case CCurveFit.CFIT_LINEAR:
                case CCurveFit.CFIT_TRANS_LOGLIN:
                    // The line starts from the chord through the first and last points. It needs
                    // two different end inputs.
                    pdVals[0] = (m_pcptPoints[m_wPtCount - 1].GetOutput() - m_pcptPoints[0].GetOutput()) /
                        (m_pcptPoints[m_wPtCount - 1].GetInput() - m_pcptPoints[0].GetInput());
                    pdVals[1] = m_pcptPoints[0].GetOutput();
                    SetFunctionParameters(pdVals, 2);
                    break;
                case CCurveFit.CFIT_LINEAR_ZERO:
                case CCurveFit.CFIT_TRANS_LOGLIN_ZERO:
                    pdVals[0] = (m_pcptPoints[m_wPtCount - 1].GetOutput() - m_pcptPoints[0].GetOutput()) /
                        (m_pcptPoints[m_wPtCount - 1].GetInput() - m_pcptPoints[0].GetInput());
                    SetFunctionParameters(pdVals, 1);
                    break;
                case CCurveFit.CFIT_LINEARLOG:
                    /* replace output values with their natural logarithm */
                    for (i = 0; i < m_wPtCount; i++)
                    {
                        // A zero output cannot be logged and is stored as 0. A negative output
                        // gives NaN from Math.Log.
                        if (CVCurveFit.FLOATS_EQUAL(m_pcptPoints[i].GetOutput(), 0.0))
                        {   /* avoid divide by zero error */
                            w_yn = 0.0;
                            pbZeroOut[i] = true;
                        }
                        else
                        {
                            w_yn = (double)Math.Log(m_pcptPoints[i].GetOutput());
                        }
                        m_pcptPoints[i].SetOutput(w_yn);
                    }
                    pdVals[0] = (m_pcptPoints[m_wPtCount - 1].GetOutput() - m_pcptPoints[0].GetOutput()) /
                        (m_pcptPoints[m_wPtCount - 1].GetInput() - m_pcptPoints[0].GetInput());
                    pdVals[1] = m_pcptPoints[0].GetOutput();
                    SetFunctionParameters(pdVals, 2);
                    break;
                case CCurveFit.CFIT_LINEARLOG_ZERO:
                    /* replace output values with their natural logarithm */
                    for (i = 0; i < m_wPtCount; i++)
                    {
                        if (CVCurveFit.FLOATS_EQUAL(m_pcptPoints[i].GetOutput(), 0.0))
                        {   /* avoid divide by zero error */
                            w_yn = 0.0;
                            pbZeroOut[i] = true;
                        }
                        else
                        {
                            w_yn = (double)Math.Log(m_pcptPoints[i].GetOutput());
                        }
                        m_pcptPoints[i].SetOutput(w_yn);
                    }
                    pdVals[0] = (m_pcptPoints[m_wPtCount - 1].GetOutput() - m_pcptPoints[0].GetOutput()) /
                        (m_pcptPoints[m_wPtCount - 1].GetInput() - m_pcptPoints[0].GetInput());
                    SetFunctionParameters(pdVals, 1);
                    break;
                case CCurveFit.CFIT_MICHAELIS:
                    if (m_pcptPoints[0].GetOutput() > m_pcptPoints[m_wPtCount - 1].GetOutput())
                    {
                        w_yn = (double)(m_pcptPoints[m_wPtCount - 1].GetOutput() - m_pcptPoints[m_wPtCount - 2].GetOutput()) /
                            Math.Log(Math.Abs(m_pcptPoints[m_wPtCount - 1].GetInput() -
                                                m_pcptPoints[m_wPtCount - 2].GetInput()));
                    }
                    else
                    {
                        w_yn = (double)(m_pcptPoints[0].GetOutput() - m_pcptPoints[1].GetOutput()) /
                            Math.Log(Math.Abs(m_pcptPoints[0].GetInput() - m_pcptPoints[1].GetInput()));
                    }
                    pdVals[0] = w_yn;
                    pdVals[1] = ((100.0 * (m_pcptPoints[1].GetInput() - m_pcptPoints[0].GetInput())) /
                        ((m_pcptPoints[1].GetOutput() - m_pcptPoints[0].GetOutput())));
                    // The Michaelis offset starts at the larger of the two end outputs.
                    pdVals[2] = Math.Max(m_pcptPoints[0].GetOutput(), m_pcptPoints[m_wPtCount - 1].GetOutput());
                    SetFunctionParameters(pdVals, 3);
                    break;
                case CCurveFit.CFIT_GAUSSIAN:
                    /* For a Gaussian, params are amplitude, center, and spread */

                    pdVals[0] = m_pcptPoints[(m_wPtCount - 1) / 2].GetOutput();
                    pdVals[1] = (m_wPtCount - 1) / 2;

                    dSpread = Math.Log(pdVals[0] / m_pcptPoints[(m_wPtCount - 1) / 2 - 5].GetOutput());
                    dSpread = Math.Sqrt(dSpread);
                    pdVals[2] = Math.Abs(((m_wPtCount - 1) / 2 - 5 - pdVals[1]) / dSpread);

                    SetFunctionParameters(pdVals, 3);
                    break;
                case CCurveFit.CFIT_MULTI_GAUSSIAN:
                case CCurveFit.CFIT_MULTI_CAUCHY:
                    // The start values come from the list filled by AddStartParam, in order. The
                    // count sets how many parameters are fitted.
                    iSize = 0;

                    pos = m_ParamList.GetHeadPosition();
                    while (pos != null)
                    {
                        pdVals[iSize++] = m_ParamList.GetNext(ref pos);
                    }

                    SetFunctionParameters(pdVals, iSize);
                    break;
                // Interpolation types do not reach here through FitN. Any other type fails and
                // returns NaN as its error.
                default:
                    pdFinalErr = double.NaN;
                    return false;
            }

            /* Set the fit-problem bounds based on the nature of the fit and the
            * sample points
            */
            SetLowerParameters(-100000.0);
            SetUpperParameters(+100000.0);

            /* Rescale the X and Y values so we can do fits that work well with no
            * regard to the scale of the original data.  The rescaling factors are
            * saved here so that we can remultiply the output parameters in ::Fit
            * to give parameters that correspond to unscaled data.
            *
            *    In the second case for gaussian we must set the rescale factors so
            * that the actual resulting rescale is 1 - not a change in scale.
            *
            */
            switch (m_usFitType)
            {
                // These types are fitted on raw data. Scale factors of 1 keep FinalOutput and the
                // restore loop below as no-ops for them.
                case CFIT_MICHAELIS:
                case CFIT_GAUSSIAN:
                case CFIT_MULTI_GAUSSIAN:
                case CFIT_MULTI_CAUCHY:
                    dXscale = dYscale = 1.0;
                    break;
                default:
                    /* rescale x-values */
                    if (Math.Abs((double)m_pcptPoints[m_wPtCount - 1].GetInput()) >
                        Math.Abs((double)m_pcptPoints[0].GetInput()))
                    {
                        dXscale = 100.0 / m_pcptPoints[m_wPtCount - 1].GetInput();
                    }
                    else
                    {
                        if (m_pcptPoints[0].GetInput() > 0.0)
                        {
                            dXscale = 100.0 / m_pcptPoints[0].GetInput();
                        }
                        else
                        {
                            dXscale = 1.0;
                        }
                    }

                    /* rescale y-values */
                    if (Math.Abs((double)m_pcptPoints[0].GetOutput()) >
                        Math.Abs((double)m_pcptPoints[m_wPtCount - 1].GetOutput()))
                    {
                        dYscale = 100.0 / m_pcptPoints[0].GetOutput();
                    }
                    else
                    {
                        if (m_pcptPoints[m_wPtCount - 1].GetOutput() > 0.0)
                        {
                            dYscale = 100.0 / m_pcptPoints[m_wPtCount - 1].GetOutput();
                        }
                        else
                        {
                            dYscale = 1.0;
                        }
                    }

                    // The points are rescaled in place. They stay rescaled through Search and
                    // FinalOutput, and are restored just below.
                    for (i = 0; i < m_wPtCount; i++)
                    {
                        m_pcptPoints[i].ScaleInput(dXscale);
                        m_pcptPoints[i].ScaleOutput(dYscale);
                    }

                    break;
            }

            /* Let's find a solution - this yields m_pdOptimalParams */

            m_sFitStatus.bFitIsValid = Search();

            /*
            * Now that we have - find the params corresponding to the unscaled
            * version of the curve - this updates the output params (m_pdOptimalParams)
            * that can be retrieved with GetOptimalParameters().
            *
            * We set pdFinalErr to the RSquared value of the calculated curve
            */
            FinalOutput(dXscale, dYscale, out pdFinalErr);

            m_sFitStatus.dRSquared = pdFinalErr;

            // Reciprocal factors undo the rescaling on the same points. For example, 20 becomes
            // 0.05.
            dXscale = (1.0 / dXscale);
            dYscale = (1.0 / dYscale);

            for (i = 0; i < m_wPtCount; i++)
            {
                m_pcptPoints[i].ScaleInput(dXscale);
                m_pcptPoints[i].ScaleOutput(dYscale);
            }

            // The log types replaced outputs with ln(output) before fitting. The outputs are put
            // back with exp after the scale is undone, and zero outputs are set back to 0, so the
            // stored points return to their raw form.
            if (m_usFitType == CCurveFit.CFIT_LINEARLOG ||
                m_usFitType == CCurveFit.CFIT_LINEARLOG_ZERO)
            {
                for (i = 0; i < m_wPtCount; i++)
                {
                    w_y0 = pbZeroOut[i] ? 0.0 : Math.Exp(m_pcptPoints[i].GetOutput());
                    m_pcptPoints[i].SetOutput(w_y0);
                }
            }

            return m_sFitStatus.bFitIsValid;
        }

        /* This sets the function parameters - needed for nonlinear fits.
         *
         * Accepts : p_pdParams - ptr to a double array defining params in order.
         *           iNofParams - the number of params to be set
         * Returns : Bool - TRUE if successful
         * Externals : m_pdFitParams
         *             m_iNofParams
         */

        public bool SetFunctionParameters(double[] pdParams, int iNofParams)
        {
            /* check params */
            if (pdParams == null) { return false; }

            /* setwmp up the basis matrix */
            m_ppdBas = new double[iNofParams * iNofParams];

            /* set up some internal params */
            m_iNofParams = 0;
            // The count stays 0 until the arrays exist, so a failed call leaves no half-sized
            // state behind.
            if (iNofParams > 0)
            {
                m_pdFitParams = new double[iNofParams];
                m_pdLowerParams = new double[iNofParams];
                m_pdUpperParams = new double[iNofParams];
                m_pdOptimalParams = new double[iNofParams];
            }
            else
            {
                m_pdFitParams = m_pdLowerParams = m_pdUpperParams = 
                    m_pdOptimalParams = null;
                return false;
            }
            m_iNofParams = iNofParams;

            /* set the fit params based on input params */
            Alloc.memcpy<double>(m_pdFitParams, pdParams, iNofParams);

            return true;
        }

        /* This sets the individual paramater limits - needed for nonlinear fits.
         *
         * Accepts : p_pdParams - ptr to a double array defining params in order.
         *           iNofParams - the number of params to be set
         * Returns : Bool - TRUE if successful
         * Externals : m_pdFitParams
         *             m_iNofParams
         */
        public bool SetLowerParameters(double[] pdParams, int iNofParams)
        {
            /* check params */
            if (iNofParams != m_iNofParams) { return false; }
            if (pdParams == null) { return false; }

            /* set the lower params based on input params */
            Alloc.memcpy<double>(m_pdLowerParams, pdParams, iNofParams);

            return true;
        }
        public bool SetLowerParameters(double dParamValue)
        {
            /* check params */
            if (m_iNofParams == 0) { return false; }

            for (int i = 0; i < m_iNofParams; i++) { m_pdLowerParams[i] = dParamValue; }

            return true;
        }
        public bool SetUpperParameters(double[] pdParams, int iNofParams)
        {
            /* check params */
            if (iNofParams != m_iNofParams) { return false; }
            if (pdParams == null) { return false; }

            /* set the upper params based on input params */
            Alloc.memcpy<double>(m_pdUpperParams, pdParams, iNofParams);

            return true;
        }
        public bool SetUpperParameters(double dParamValue)
        {
            /* check params */
            if (m_iNofParams == 0) { return false; }

            for (int i = 0; i < m_iNofParams; i++) { m_pdUpperParams[i] = dParamValue; }

            return true;
        }

        /* This returns the number of params used by the current fit type
         *
         * Accepts : Nothing
         * Returns : The number of parameters as an int
         * Externals : m_iNofParams
         */
        public int GetParameterCount() { return GetParameterCountFromFitType(m_usFitType); }

        /* This returns the number of params used by the fit type given
         *
         * Accepts : Fit type
         * Returns : The number of parameters as an int
         * Externals : m_iNofParams
         */
        public int GetParameterCountFromFitType(int usFitType)
        {
            int iNofParams;

            switch (usFitType)
            {
                case CFIT_EXPONENTIAL:       /* y = a e^(bx) + c */
                case CFIT_QUADRATIC:
                case CFIT_MICHAELIS:
                case CFIT_TRANS_LOGQUAD:         /* y = a (logT)^2 + b (logT) + c */
                case CFIT_GAUSSIAN:          /* y = a e^(-([x-b]/c)^2)        */
                    iNofParams = 3;
                    break;

                case CFIT_MULTI_GAUSSIAN:
                    iNofParams = m_ParamList.GetCount();
                    break;
                case CFIT_MULTI_CAUCHY:
                    iNofParams = m_ParamList.GetCount();
                    break;

                case CFIT_LINEAR:            /* y = a x + b */
                case CFIT_LINEARLOG:             /* ln y = a x + b */
                case CFIT_TRANS_LOGLIN:          /* y = a logT + b */
                case CFIT_QUADRATIC_ZERO:    /* y = a x^2 + bx */
                case CFIT_TRANS_LOGQUAD_ZERO:    /* y = a logT^2 + b logT */
                    iNofParams = 2;
                    break;

                case CFIT_LINEAR_ZERO:       /* y = a x */
                case CFIT_TRANS_LOGLIN_ZERO:     /* y = a logT */
                case CFIT_LINEARLOG_ZERO:        /* ln y = a x */
                    iNofParams = 1;
                    break;

                default:
                    iNofParams = 0;
                    break;
            }

            return iNofParams;
        }

        /* This returns the optimal parameters.  This must be done after a 
         * call to calculate curve.
         *
         * Accepts : p_pdParams - ptr to a double array defining params in order.
         *           iNofParams - the number of params expected
         * Returns : Bool - TRUE if successful
         * Externals : m_pdOptimalParams
         */

        public bool GetOptimalParameters(double[] pdParams,
                                    int iNofParams)
        {
            // The caller's buffer must hold at least m_iNofParams values. Extra slots are set to
            // 0.
            if (iNofParams < m_iNofParams) { return false; }
            if (pdParams == null) { return false; }
            
            Alloc.memset<double>(pdParams, 0.0 ,iNofParams);
            Alloc.memcpy<double>(pdParams,m_pdOptimalParams,m_iNofParams);

            // Magnitudes below 1e-10 are returned as exactly 0.
            for (int i = 0; i < iNofParams; i++)
            {
                if(Math.Abs(pdParams[i]) < 1.0E-10)
                    pdParams[i] = 0.0;
        }
            return true;
        }

        /* This allows us to install a fit for this fitteru.  It allows us to specify
         * the skeleton - type of fit and the parameters.
         */
        public bool SetFitTypeAndOptimalParameters(int usFitType,
                                           double[] pdOptimalParams,
                                           int iNofParams, FITSTATUS fs)
        {
            // The count must match the type. For example, CFIT_LINEAR accepts only 2 values.
            if (iNofParams != GetParameterCountFromFitType(usFitType)) { return false; }

            m_usFitType = usFitType;

            // The array is reallocated only when the size changes or none exists yet.
            if ((iNofParams != m_iNofParams) || (m_pdOptimalParams == null))
            {
                if (iNofParams > 0) { m_pdOptimalParams = new double[iNofParams]; }
                else { m_pdOptimalParams = null; }
                m_iNofParams = iNofParams;
            }
            m_sFitStatus = fs;

            if(iNofParams > 0)
                Alloc.memcpy<double>(m_pdOptimalParams, pdOptimalParams, iNofParams);

            return true;
        }

        /* This sets up the sample points for a fit by initializing the points.
         *
         * Accepts : p_pcptPoints - ptr to an array of points that is to be set as
         *                            the curve fitting of this object.  We just
         *                            keep the ptr.  The caller must have allocated
         *                            enough memory to contain the array depending
         *                            upon the characteristics of the array.
         *          w_ptCount - the number of valid points in the array
         * Returns : Nothing
         * Externals : the input params are saved internally
         */
        public void SetSamplePairs(CCurvePt[] pcptPoints, int offset, int wPtCount)
        {
            m_sFitStatus.bFitIsValid = false;
            m_sFitStatus.bFitIsOld = true;
            m_sFitStatus.dRSquared = 0.0;

            m_pcptPoints = new CCurvePt[wPtCount];
            m_wPtCount = wPtCount;

            Alloc.memcpypts(m_pcptPoints, 0, pcptPoints, offset, m_wPtCount);
        }

        /* This adds a sample point for a fit by initializing the points.
         *
         * Accepts : d_inputd - input value
         *           d_output - output value
         *           RectPosn - an annotation rectangle in display coordinates
         * Returns : Bool - TRUE if successful
         * Externals : the input params are saved internally
         */

        public bool AddSamplePair(double dInput, double dOutput,
                          CRect? pRectPosn = null, bool bOutlier = false, bool bMsgs = true)
        {
            // Any new point marks the fit old.
            m_sFitStatus.bFitIsValid = false;
            m_sFitStatus.bFitIsOld = true;

            // Inputs must be unique within the FLOATS_EQUAL tolerance. A duplicate is rejected and
            // the stored points are left unchanged.
            for (int i = 0; i < m_wPtCount; i++)
            {
                if (CVCurveFit.FLOATS_EQUAL(m_pcptPoints[i].GetInput(), dInput)) {
                    return false;
                }

            }


            var pcptTmpCurvePts = new CCurvePt[(m_wPtCount + 1)];

            var pcptNewCurvePt = new CCurvePt();
            pcptNewCurvePt.SetInput(dInput);
            pcptNewCurvePt.SetOutput(dOutput);
            pcptNewCurvePt.SetOutlier(bOutlier);
            if (pRectPosn.HasValue)
                pcptNewCurvePt.SetPosition(pRectPosn.Value);

            if (m_pcptPoints!=null)
            {
                Alloc.memcpypts(pcptTmpCurvePts, m_pcptPoints, m_wPtCount);
               
            }
            // New points are appended unsorted. FitN sorts them before use.
            pcptTmpCurvePts[m_wPtCount] = pcptNewCurvePt;

            m_pcptPoints = pcptTmpCurvePts;
            m_wPtCount++;

            return true;
        }

        /*
         * Add the origin to the curve fit
         */
        public bool AddOrigin() { return AddSamplePair(0.0, 0.0); }

        /*
         * Remove the origin from the curvefit sample pairs.
         */
        public bool RemoveOrigin()
        {
            DeleteSamplePair(0.0);
            // Removing the origin marks the fit as valid and current again.
            m_sFitStatus.bFitIsValid = true;
            m_sFitStatus.bFitIsOld = false;
            return true;
        }

        public bool AddNegatedPairs()
        {
            m_sFitStatus.bFitIsOld = true;

            if (m_pcptPoints==null) return false;
            // The result holds the original points followed by copies with negated inputs and the
            // same outputs.
            var pcptTmpCurvePts = new CCurvePt[(m_wPtCount * 2)];
            if (pcptTmpCurvePts == null)
                return false;

            Alloc.memcpypts(pcptTmpCurvePts, m_pcptPoints, m_wPtCount);

            for (int i = 0; i < m_wPtCount; i++)
            {
                pcptTmpCurvePts[m_wPtCount + i] = new CCurvePt();
                pcptTmpCurvePts[m_wPtCount + i].SetInput(-m_pcptPoints[i].GetInput());
                pcptTmpCurvePts[m_wPtCount + i].SetOutput(m_pcptPoints[i].GetOutput());
                pcptTmpCurvePts[m_wPtCount + i].SetOutlier(false);
                pcptTmpCurvePts[m_wPtCount + i].SetPosition();
            }

            m_pcptPoints = pcptTmpCurvePts;
            m_wPtCount *= 2;

            return true;
        }

        public bool RemoveNegatedPairs()
        {
            if (m_pcptPoints == null)
                return false;

            var pcptTmpCurvePts = new CCurvePt[(m_wPtCount / 2)];
            if (pcptTmpCurvePts == null)
                return false;

            for (int i = 0; i < (m_wPtCount / 2); i++)
            {
                pcptTmpCurvePts[i] = new CCurvePt();
                pcptTmpCurvePts[i].SetInput(m_pcptPoints[i + m_wPtCount / 2].GetInput());
                pcptTmpCurvePts[i].SetOutput(m_pcptPoints[i + m_wPtCount / 2].GetOutput());
                pcptTmpCurvePts[i].SetOutlier(false);
                pcptTmpCurvePts[i].SetPosition();
            }

            m_pcptPoints = pcptTmpCurvePts;
            m_wPtCount /= 2;

            return true;
        }

        /* This clears the array of curve points.  This needs to be followed by some
         * call to SetSamplePairs() if one is to continue to use the object.
         *
         * Accepts : Nothing
         * Returns : Nothing
         * Externals : the sample pairs are released
         */
        public void ClearSamplePairs()
        {
            m_sFitStatus.bFitIsValid = false;
            m_sFitStatus.bFitIsOld = true;

            m_pcptPoints = null;
            m_wPtCount = 0;
        }

        /* This deletes a sample point from an existing set of sample points.
         *
         * Accepts : w_pos - the position of the point to remove in the data
         * Returns : Bool - TRUE if successful
         * Externals : the sample pairs are shortened by one
         */

        public bool DeleteSamplePair(int wPos)
        {
            m_sFitStatus.bFitIsValid = false;
            m_sFitStatus.bFitIsOld = true;

            if (m_pcptPoints == null) { return false; }
            if (wPos >= m_wPtCount) { return false; }
            // When only one point remains, the array is kept and just the count drops to 0.
            if (m_wPtCount > 1)
            {

                m_pcptPoints = m_pcptPoints.Where((_, i) => i != wPos).ToArray();

            }
            m_wPtCount--;

            return true;
        }

        /* This deletes a sample point from an existing set of sample points based
         * on the point's input value.
         *
         * Accepts : d_inputValue - the input value of the point to delete
         * Returns : Bool - TRUE if successful
         * Externals : the sample pairs are shortened by one
         */

        public bool DeleteSamplePair(double dInputValue)
        {
            // Removes only the first point that matches within the FLOATS_EQUAL tolerance.
            int w_pos = ExistsSamplePair(dInputValue);

            if (w_pos >= 0)
            {
                if (DeleteSamplePair(w_pos))
                {
                    return true;
                }
            }

            return false;
        }

        /* Find the point with the specified input value and select it.  Deselect
         * all other points
         *
         * Accepts : d_inputValue - the input value of the point to select
         * Returns : true if point selected else false
         * Externals : all points selection flags are set/reset - only one is set
         */
        public bool SelectPoint(double dInputValue)
        {
            bool b_fround = false;

            // Every point is visited, so points equal within the tolerance are all selected and
            // every other point is deselected.
            for (int w_pos = 0; w_pos < m_wPtCount; w_pos++)
            {
                if (CVCurveFit.FLOATS_EQUAL(m_pcptPoints[w_pos].GetInput(), dInputValue))
                {
                    m_pcptPoints[w_pos].SelectPoint(true);
                    b_fround = true;
                }
                else
                {
                    m_pcptPoints[w_pos].SelectPoint(false);
                }
            }

            return b_fround;
        }

        /* This returns TRUE (actually the position ) if a sample pair for a certain
         * input value already exists
         *
         * Accepts : d_inputValue - the input to check
         * Returns : int - position if success else < 0
         * Externals : none
         */

        public int ExistsSamplePair(double dInputValue)
        {
            if (m_pcptPoints == null) { return -1; }
            if (m_wPtCount == 0) { return -1; }

            for (int i = 0; i < m_wPtCount; i++)
            {
                if (CVCurveFit.FLOATS_EQUAL(m_pcptPoints[i].GetInput(), dInputValue))
                {
                    return i;
                }
            }

            return -1;
        }

        /* This returns the number of valid points in the array.
         *
         * Accepts : Nothing
         * Returns : int - the number of valid points
         * Externals : m_wPtCount
         */
        public int GetPairCount() { return m_wPtCount; }

        /* This checks to see if a point is an outlier.
         *
         * Accepts : w_pos - the position of the point in the data
         * Returns : Bool - TRUE if successful
         * Externals : m_pcptPoints
         */

        public bool IsOutlier(int wPos)
        {
            if (m_pcptPoints == null) { return false; }
            if (wPos < m_wPtCount) { return (m_pcptPoints[wPos].GetOutlier()); }
            return false;
        }

        /* This check see if a point is selected
         *
         * Accepts : w_pos - the position of the point in the data
         * Returns : Bool - TRUE if selected
         * Externals : m_pcptPoints
         */

        public bool IsSelected(int wPos)
        {
            if (m_pcptPoints == null) { return false; }
            if (wPos < m_wPtCount) { return (m_pcptPoints[wPos].IsSelected()); }
            return false;
        }
        /* This duplicates the fitness state (except the curve points) of a curve
         * fitter.
         * 
         * Accepts: Other curve fitter
         * Returns: Nothing (void)
         */
        public void DuplicateCurveFitterState(CCurveFit pOther)
        {
            FITSTATUS fs;
            pOther.GetFitStatus(out fs);

            /* Read in fit type and parameters */
            int fitType = pOther.GetFitType();
            double[] params_ = new double[3];
            pOther.GetOptimalParameters(params_, 3);

            /* set these and state to current */
            m_pdOptimalParams = null;
            ReadInCurveParamsFromFile(fitType, fs, params_);
        }

        /* This returns TRUE (actually the position ) if a sample pair for a certain
         * input value already exists
         *
         * Accepts : w_pos - position to get
         *           p_xValue - a ptr to where to put the x value
         *           p_yValue - a ptr to where to put the y value
         * Returns : Bool - TRUE if successful
         * Externals :
         */

        public bool GetPairValue(int wPos, out double pdXvalue, out double pdYvalue)
        {
            if (m_pcptPoints == null)
            {
                pdXvalue = 0;
                pdYvalue = 0;
                return false;
            }
            if (wPos >= m_wPtCount)
            {
                pdXvalue = 0;
                pdYvalue = 0;
                return false;
            }

            pdXvalue = m_pcptPoints[wPos].GetInput();
            pdYvalue = m_pcptPoints[wPos].GetOutput();

            return true;
        }

        /* This sets the x, y and position for a point that already exists in the
         * curve.
         *
         * Accepts : w_pos - position to set
         *           d_xValue - the x value to put
         *           d_yValue - the y value to put
         *           RectPosn - the position to set the box at
         * Returns : Nothing
         * Externals : the point with the specific x value at this position is modified
         */
        public void SetPairValue(int wPos, double dXvalue, double dYvalue, CRect? pRect,
                         bool bInvalidateCurve = false)
        {
            /* set params */
            if (m_pcptPoints == null) { return; }
            if (wPos >= m_wPtCount) { return; }
            if (bInvalidateCurve)
            {
                m_sFitStatus.bFitIsValid = false;
                m_sFitStatus.bFitIsOld = true;
            }

            m_pcptPoints[wPos].SetInput(dXvalue);
            m_pcptPoints[wPos].SetOutput(dYvalue);
            if(pRect.HasValue)
                m_pcptPoints[wPos].SetPosition(pRect.Value);
        }

        /* This sets the x and y values only for a point that already exists in the
         * curve.
         *
         * Accepts : w_pos - position to set
         *           d_xValue - the x value to put
         *           d_xValue - the y value to put
         * Returns : Nothing
         * Externals : the point with the specific x value at this position is modified
         */
        public void SetPairValue(int wPos, double dXvalue, double dYvalue)
        {
            /* set params */
            if (m_pcptPoints == null) { return; }
            if (wPos >= m_wPtCount) { return; }

            m_pcptPoints[wPos].SetInput(dXvalue);
            m_pcptPoints[wPos].SetOutput(dYvalue);
        }

        /* This sets the y values only for a point that already exists in the
         * curve.
         *
         * Accepts : w_pos - position to set
         *           d_xValue - the x value to put
         *           d_xValue - the y value to put
         * Returns : Nothing
         * Externals : the point with the specific x value at this position is modified
         */
        public void SetYValue(int wPos, double dYvalue)
        {
            /* set params */
            if (m_pcptPoints == null) { return; }
            if (wPos >= m_wPtCount) { return; }

            m_pcptPoints[wPos].SetOutput(dYvalue);
        }
        /* This gets the annotation rectangle position for a point that already
         * exists in the curve.
         * EXPENSIVE to use, just use GetPointAt()!!
         *
         * Accepts : w_pos - position to get
         *           RectPosn - the position stored in a point
         * Returns : Nothing
         * Externals : the point with the specific x value at this position is modified
         */

        public bool GetPairPosition(int wPos, ref CRect pRect)
        {

            /* check params */
            if (m_pcptPoints == null) { return false; }
            if (wPos >= m_wPtCount) { return false; }

            return m_pcptPoints[wPos].GetPosition(out pRect);
        }

        /* This sets the pop to a value between 0 and 100 depending upon the type
         * of curve fitting that is chosen.
         *
         * Accepts : p_pdOutputValue - a ptr to a double where the output suggestion is
         * Returns : Bool - TRUE if successful
         * Externals : the fit has been performed to set internal params for curve
         */

        public bool GetOutputPrediction(double dInputValue,
                            out double pdOutputValue, bool bMsgs = false)
        {
            // When there is no valid fit, or the type cannot predict, the output is the input
            // value itself and the method returns false.
            pdOutputValue = dInputValue;
            if (m_sFitStatus.bFitIsValid)
            {
                if (Predict(out pdOutputValue, dInputValue))
                {
                    // Predictions below zero are clamped to 0.
                    if (pdOutputValue < 0) { pdOutputValue = 0.0; }
                    return true;
                }
            }
            return false;
        }

        /* This returns the spline curve to an calling function for use in predicting
         * output values from the sample points set.  The user must allocate enough
         * memory to the double array to hold the curve - one double per x-value
         * integer value.
         *
         * Accepts : pdSplineLookup - where to put the calculated curve.
         *           sizeof_lookup - the size of the lookup passed as an arg
         * Returns : Bool - TRUE if successful
         * Externals : the internal params are not changed 
         */

        public bool CalculateSpline(double[] pdSplineLookup,
                                              int sizeof_lookup)
        {

            m_sFitStatus.bFitIsValid = false;

            // Natural cubic spline over the sorted points. It solves a tridiagonal system for the
            // second derivatives h1, then fills the lookup at each whole input value.
            double[] px = new double[m_wPtCount];
            double[] py = new double[m_wPtCount];
            double[] a1 = new double[m_wPtCount];
            double[] b1 = new double[m_wPtCount];
            double[] h1 = new double[m_wPtCount];
            double[] g1 = new double[m_wPtCount];
            if (px==null ||  py==null || a1==null ||  b1==null ||  h1==null ||  g1==null)
            {
                return false;
            }

            double w_optimum;
            int k;
            double w_m, w_c;

            for (int i = 0; i < m_wPtCount; i++)
            {
                a1[i] = b1[i] = h1[i] = g1[i] = 0.0;
            }

            for (int i = 0; i < m_wPtCount; i++)
            {
                px[i] = m_pcptPoints[i].GetInput();
                py[i] = m_pcptPoints[i].GetOutput();
            }

            for (int i = 1; i < m_wPtCount - 1; i++)
            {
                // a1 is the diagonal 2(x[i+1] − x[i−1]), b1 holds the interval widths, and g1
                // holds the right-hand side of 6 times the change in slope.
                a1[i] = 2 * (px[i + 1] - px[i - 1]);
            }

            for (int i = 0; i < m_wPtCount - 1; i++)
            {
                b1[i] = px[i + 1] - px[i];
            }

            for (int i = 1; i < m_wPtCount - 1; i++)
            {
                g1[i] = 6 * ((py[i + 1] - py[i]) / b1[i] - (py[i] - py[i - 1]) / b1[i - 1]);
            }

            // Forward elimination of the tridiagonal system.
            for (int i = 1; i < m_wPtCount - 2; i++)
            {
                g1[i + 1] = g1[i + 1] - g1[i] * b1[i] / a1[i];
                a1[i + 1] = a1[i + 1] - b1[i] * b1[i] / a1[i];
            }

            // Back substitution. h1 at both end points stays 0, which is the natural end
            // condition.
            for (int i = m_wPtCount - 2; i > 0; i--)
            {
                h1[i] = (g1[i] - b1[i] * h1[i + 1]) / a1[i];
            }

            k = 0;
            // Lookup entries are indexed by whole input value. Inputs must be non-negative and
            // smaller than the lookup length.
            for (int i = (int)px[0]; i < (int)px[m_wPtCount - 1]; i++)
            {
                while (i > px[k + 1])
                    k++;
                // w_optimum is the fraction of the way across interval k. For example, x[k] = 2,
                // width 4 and i = 3 give 0.25.
                w_optimum = (i - px[k]) / b1[k];
                w_optimum = w_optimum * py[k + 1] + (1 - w_optimum) * py[k] + b1[k] * b1[k] *
                    (CubeMinusX(w_optimum) * h1[k + 1] + CubeMinusX(1 - w_optimum) * h1[k]) / 6;
                pdSplineLookup[i] = w_optimum;
                // The interval search restarts from the first point for every entry.
                k = 0;
            }

            /* fill the assymptotic areas */
            w_m = (py[0] - py[1]) / (px[0] - px[1]);
            w_c = py[0] - w_m * px[0];
            for (int i = 0; i < px[0]; i++)
            {
                pdSplineLookup[i] = i * w_m + w_c;
            }

            /* second part */
            w_m = (py[m_wPtCount - 1] - py[m_wPtCount - 2]) / (px[m_wPtCount - 1] - px[m_wPtCount - 2]);
            w_c = py[m_wPtCount - 1] - w_m * px[m_wPtCount - 1];
            for (int i = (int)(px[m_wPtCount - 1]); i < sizeof_lookup; i++)
            {
                pdSplineLookup[i] = i * w_m + w_c;
            }

            /* limit to greater than or equal to zero */
            for (int i = 0; i < sizeof_lookup; i++)
            {
                if (pdSplineLookup[i] < 0) { pdSplineLookup[i] = 0.0; }
            }

            m_sFitStatus.bFitIsValid = true;
            return true;
        }

        /* This is a helper function to the spline calculation above. */
        private static double CubeMinusX(double x) { return (x * x * x - x); }

        /* This returns a single value calculated for an input value through
         * cubic spline interpolation
         *
         * Accepts : d_InValue - the value for which to calc the output value
         * Returns : double - the calculated cubic spline interpolation value
         * Externals : the internal params are not changed 
         */
        public double CalculateIndivSplinePoint(double dInValue)
        {
            m_sFitStatus.bFitIsValid = false;

            double[] px = new double[m_wPtCount];
            double[] py = new double[m_wPtCount];
            double[] a1 = new double[m_wPtCount];
            double[] b1 = new double[m_wPtCount];
            double[] h1 = new double[m_wPtCount];
            double[] g1 = new double[m_wPtCount];
            if (px == null || py == null || a1 == null || b1 == null || h1 == null || g1 == null)
            {
                return -1;
            }

            double w_output;
            double w_m, w_c;

            /* setup internal parameters */
            for (int i = 0; i < m_wPtCount; i++)
            {
                a1[i] = b1[i] = h1[i] = g1[i] = 0.0;
            }

            for (int i = 0; i < m_wPtCount; i++)
            {
                px[i] = m_pcptPoints[i].GetInput();
                py[i] = m_pcptPoints[i].GetOutput();
            }

            for (int i = 1; i < m_wPtCount - 1; i++)
            {
                a1[i] = 2 * (px[i + 1] - px[i - 1]);
            }

            for (int i = 0; i < m_wPtCount - 1; i++)
            {
                b1[i] = px[i + 1] - px[i];
            }

            for (int i = 1; i < m_wPtCount - 1; i++)
            {
                g1[i] = 6 * ((py[i + 1] - py[i]) / b1[i] - (py[i] - py[i - 1]) / b1[i - 1]);
            }

            for (int i = 1; i < m_wPtCount - 2; i++)
            {
                g1[i + 1] = g1[i + 1] - g1[i] * b1[i] / a1[i];
                a1[i + 1] = a1[i + 1] - b1[i] * b1[i] / a1[i];
            }

            for (int i = m_wPtCount - 2; i > 0; i--)
            {
                h1[i] = (g1[i] - b1[i] * h1[i + 1]) / a1[i];
            }

            /* This is the specific part extracting the value */
            /* see if it is within the area to calculate */
            if ((dInValue >= px[0]) && (dInValue <= px[m_wPtCount - 1]))
            {
                /* yes is it - go ahead and do an exact calculation */
                int w_k = 0;
                // Finds the interval whose upper end is at or above the input. An input equal to a
                // sample point uses the interval below it.
                while (dInValue > px[w_k + 1])
                    w_k++;

                /* Calculate current spline curve point located at k, k + 1 */
                w_output = (dInValue - px[w_k]) / b1[w_k];
                w_output = w_output * py[w_k + 1] + (1 - w_output) * py[w_k] + b1[w_k] * b1[w_k] *
                    (CubeMinusX(w_output) * h1[w_k + 1] + CubeMinusX(1 - w_output) * h1[w_k]) / 6;
            }
            else if (dInValue < px[0])
            {
                /* fill the first assymptotic area */
                w_m = (py[0] - py[1]) / (px[0] - px[1]);
                w_c = py[0] - w_m * px[0];
                w_output = dInValue * w_m + w_c;
            }
            else
            {
                /* fill the second assymptotic area */
                w_m = (py[m_wPtCount - 1] - py[m_wPtCount - 2]) / (px[m_wPtCount - 1] - px[m_wPtCount - 2]);
                w_c = py[m_wPtCount - 1] - w_m * px[m_wPtCount - 1];
                w_output = dInValue * w_m + w_c;
            }

            /* limit to greater than or equal to zero */
            if (w_output < 0) { w_output = 0.0; }

            m_sFitStatus.bFitIsValid = true;

            return w_output;
        }
        /* This returns the first order lagrange curve to an calling function for use in predicting
         * output values from the sample points set.  The user must allocate enough
         * memory to the double array to hold the curve - one double per x-value
         * integer value.
         *
         * Accepts : pdLookup - where to put the calculated curve.
         *           sizeof_lookup - the size of the lookup passed as an arg
         * Returns : Bool - TRUE if successful
         * Externals : the internal params are not changed 
         */

        public bool CalculateLagrangeFirstOrder(double[] pdLookup, int sizeof_lookup)
        {
            m_sFitStatus.bFitIsValid = false;

            double[] px = new double[m_wPtCount];
            double[] py = new double[m_wPtCount];
            if (px == null || py == null)
            {
                return false;
            }

            for (int i = 0; i < m_wPtCount; i++)
            {
                px[i] = m_pcptPoints[i].GetInput();
                py[i] = m_pcptPoints[i].GetOutput();
            }

            int w_k = 0;
            // Straight-line interpolation between neighbouring sample points, filled per whole
            // input value like the spline table.
            for (int i = (int)px[0]; i < (int)px[m_wPtCount - 1]; i++)
            {
                while (i > px[w_k + 1])
                    w_k++;
                double w_m1 = (py[w_k] - py[w_k + 1]) / (px[w_k] - px[w_k + 1]);
                pdLookup[i] = (i - px[w_k]) * w_m1 + py[w_k];
                w_k = 0;
            }

            /* fill the assymptotic areas */
            double w_m = (py[0] - py[1]) / (px[0] - px[1]);
            double w_c = py[0] - w_m * px[0];
            for (int i = 0; i < px[0]; i++)
            {
                pdLookup[i] = i * w_m + w_c;
            }

            /* second part */
            w_m = (py[m_wPtCount - 1] - py[m_wPtCount - 2]) / (px[m_wPtCount - 1] - px[m_wPtCount - 2]);
            w_c = py[m_wPtCount - 1] - w_m * px[m_wPtCount - 1];
            for (int i = (int)(px[m_wPtCount - 1]); i < sizeof_lookup; i++)
            {
                pdLookup[i] = i * w_m + w_c;
            }

            /* limit to greater than or equal to zero */
            for (int i = 0; i < sizeof_lookup; i++)
            {
                if (pdLookup[i] < 0) { pdLookup[i] = 0.0; }
            }

            m_sFitStatus.bFitIsValid = true;
            return true;
        }

        /* This returns a single value calculated for an input value through
         * first order lagrange.
         *
         * Accepts : d_InValue - the value for which to calc the output value
         * Returns : double - the calculated first order lagrange interpolation value
         * Externals : the internal params are not changed 
         */
        public double CalculateIndivLagrangeFirstOrder(double dInValue)
        {
            m_sFitStatus.bFitIsValid = false;

            double[] px = new double[m_wPtCount];
            double[] py = new double[m_wPtCount];
            if (px == null || py== null)
            {
                return 1.0;
            }

            for (int i = 0; i < m_wPtCount; i++)
            {
                px[i] = m_pcptPoints[i].GetInput();
                py[i] = m_pcptPoints[i].GetOutput();
            }

            /* see if it is within the area to calculate */
            double w_output,w_m1,w_c;
            // Inside the sample range the value is interpolated; outside it, the value follows the
            // line through the two nearest end points.
            if ((dInValue >= px[0]) && (dInValue <= px[m_wPtCount - 1]))
            {
                /* yes is it - go ahead and do an exact calculation */
                int w_k = 0;
                while (dInValue > px[w_k + 1])
                    w_k++;

                /* Calculate first order lagrange for point */
                w_m1 = (py[w_k] - py[w_k + 1]) / (px[w_k] - px[w_k + 1]);
                w_output = (dInValue - px[w_k]) * w_m1 + py[w_k];
            }
            else if (dInValue < px[0])
            {
                /* fill the first assymptotic area */
                w_m1 = (py[0] - py[1]) / (px[0] - px[1]);
                w_c = py[0] - w_m1 * px[0];
                w_output = dInValue * w_m1 + w_c;
            }
            else
            {
                /* fill the second assymptotic area */
                w_m1 = (py[m_wPtCount - 1] - py[m_wPtCount - 2]) / (px[m_wPtCount - 1] - px[m_wPtCount - 2]);
                w_c = py[m_wPtCount - 1] - w_m1 * px[m_wPtCount - 1];
                w_output = dInValue * w_m1 + w_c;
            }

            /* limit to greater than or equal to zero */
            if (w_output < 0) { w_output = 0.0; }

            m_sFitStatus.bFitIsValid = true;

            return w_output;
        }

        /* This is the heart of the thing - this code performs the
         * curve/parameter extraction of a sample of points.  Currently this
         * code allows one to fit to either an exponential function:
         *
         *                     y = a e ^ (b - cx )
         *
         * or to a quadratic function:
         *
         *                     y = ax ^ 2 + bx + c
         *
         * The output values correspond to the predicted pops in survivors
         * from input irradition dose.  The input fit type must be one of
         * CFIT_EXPENTIAL, CFIT_QUADRATIC, or 
         *
         * This calculates the optimum parameters for the curve.  
         *
         * Accepts : usFitType - the type of fit to do as described above
         *           pdFinalErr - where to put the error of the fit
         * Returns : Bool - TRUE if successful
         * Externals : none
         */

        public virtual bool Fit(int usFitType, out double pdFinalErr)
        {
            return FitN(usFitType, out pdFinalErr, null, 0);
        }

        /// <summary>
        /// Spline and Lagrange types are interpolated into a lookup table. All other types go
        /// through the least-squares search in CalculateCurve.
        /// </summary>
        public bool FitN(int usFitType, out double pdFinalErr, double[] pdLookup = null, int sizeof_lookup = 0)
        {
           

            pdFinalErr = double.NaN;
            if((usFitType==CFIT_CUBICSPLINE || usFitType== CFIT_CUBICSPLINE_ZERO
                || CFIT_LAGRANGE_FIRST_ORDER == usFitType || CFIT_LAGRANGE_FIRST_ORDER_ZERO == usFitType )
                && m_pcptPoints != null && m_pcptPoints.Length > 0)
            {
                // The lookup has one entry per whole input value, from 0 up to the largest input
                // rounded up. For example, a largest input of 7.2 gives 9 entries.
                sizeof_lookup = (int)Math.Ceiling((double)m_pcptPoints.Max(x=>x.GetInput()))+1;
                pdLookup = new double[sizeof_lookup];
                
            }

            /* check params */
            if ((usFitType < CFIT_MIN) || (usFitType > CFIT_MAX)) { return false; }
            if (m_wPtCount == 0) { return false; }
            if (m_pcptPoints == null) { m_wPtCount = 0;  return false; }


            // Only the linear and log-linear types may fit two points. Every other type needs at
            // least three.
            if ((m_wPtCount < 3) && (usFitType != CFIT_LINEAR) && (usFitType != CFIT_LINEAR_ZERO) &&
              (usFitType != CFIT_TRANS_LOGLIN) && (usFitType != CFIT_TRANS_LOGLIN_ZERO)) { 
                    return false; }
            if (m_wPtCount < 2) { if(usFitType==CFIT_LINEAR || usFitType == CFIT_LINEAR_ZERO
                        || usFitType == CFIT_TRANS_LOGLIN || usFitType == CFIT_TRANS_LOGLIN_ZERO)  { return false; } }

            m_usFitType = usFitType;

            /* sort arrays and set all outliers to be FALSE */
            SortPairs();

            // Outlier flags are cleared, so every point takes part in the fit.
            for (int i = 0; i < m_wPtCount; i++)
            {
                m_pcptPoints[i].SetOutlier(false);
            }

            if (usFitType == CFIT_CUBICSPLINE || usFitType == CFIT_CUBICSPLINE_ZERO)
            {
                pdFinalErr = 0.0;
                /* cubic spline fit - we just need to calc the points */
                if (CalculateSpline(pdLookup, sizeof_lookup))
                {
                    /* lookup table is valid */
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (usFitType == CFIT_LAGRANGE_FIRST_ORDER || usFitType == CFIT_LAGRANGE_FIRST_ORDER_ZERO)
            {
                pdFinalErr = 0.0;
                /* first order lagrange fit - we just need to calc the points */
                if (CalculateLagrangeFirstOrder(pdLookup, sizeof_lookup))
                {
                    /* lookup table is valid */
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else if (CalculateCurve(out pdFinalErr))
            {
                /* this performs a search over func space to find what we want to fit */
                /* These are volatile memory parameters - so it is advised that they
                 * be read into other variables that wont go away.
                 */
                return true;
            }

            return false;
        }

        /* This clears all the positions in all curve points.
         *
         * Accepts : Nothing
         * Returns : Bool - TRUE if successful
         * Externals : the points in m_pcptPoints
         */

        public bool ClearPositions()
        {

            bool fChanges = false;

            for (int i = 0; i < m_wPtCount; i++)
            {
                if (m_pcptPoints[i].HasPosition())
                {
                    fChanges = true;
                    m_pcptPoints[i].SetPosition();
                }
            }

            return fChanges;
        }

        // BEGIN - for those fits that don't use the underlying RSHELP curve fitting routines

        /* This sets all parameters needed for a spline fit */
        public void SetUpCubicFit(int usFitType)
        {

            SortPairs();

            m_usFitType = usFitType;

            /* set all outliers to be FALSE */
            for (int i = 0; i < m_wPtCount; i++)
            {
                m_pcptPoints[i].SetOutlier(false);
            }

            m_sFitStatus.bFitIsValid = true;
            m_sFitStatus.bFitIsOld = false;
        }

        /* This sets all parameters needed for a first-order lagrange fit */
        public void SetUpFirstOrderLagrangeFit(int usFitType)
        {

            SortPairs();

            m_usFitType = usFitType;

            /* set all outliers to be FALSE */
            for (int i = 0; i < m_wPtCount; i++)
            {
                m_pcptPoints[i].SetOutlier(false);
            }

            m_sFitStatus.bFitIsValid = true;
            m_sFitStatus.bFitIsOld = false;
        }

        public bool ReadInCurveParamsFromFile(int fit_type, FITSTATUS status,
                                              double[] parms)
        {
            // Loads only when there are no optimal parameters yet. Otherwise nothing changes and
            // the method returns false.
            if (m_pdOptimalParams == null)
            {
                m_usFitType = fit_type;
                m_sFitStatus.bFitIsValid = status.bFitIsValid;
                m_sFitStatus.bFitIsOld = status.bFitIsOld;
                m_sFitStatus.dRSquared = status.dRSquared;
                m_iNofParams = GetParameterCountFromFitType(m_usFitType);
                if (m_iNofParams > 0)
                {
                    m_pdOptimalParams = new double[m_iNofParams];
                    // Copies at most as many values as the type uses or the array holds, whichever
                    // is fewer.
                    if (parms != null)
                        Alloc.memcpy<double>(m_pdOptimalParams, parms, Math.Min(m_iNofParams, parms.Length));
                }
                return true;


            }
            return false;
        }

        public void DeleteOptimalParameters() { m_pdOptimalParams = null; }

        public void CreateOptimalParametersIfNone()
        {
            if (m_pdOptimalParams == null)
            {
                // The count follows the current fit type, and the new parameters are all zero.
                m_iNofParams = GetParameterCountFromFitType(m_usFitType);
                if (m_iNofParams > 0)
                {
                    m_pdOptimalParams = new double[m_iNofParams];
                    Alloc.memset<double>(m_pdOptimalParams, 0.0, m_iNofParams);
                }
            }
        }

        /* This checks to see that there really is not serious mapping
         * confusion within the raw data.  This checks to make sure that each
         * x value within the mapping set actually has a unique y value.  There
         * can be an unlimited number of x values with the same positions and
         * they are going to be fit properly - just the same value calculated
         * for each of those points in the output list.
         *
         * In actuality the mapping should not have this problem - and probably
         * falls from a panel naming or sampling convention issue.
         *
         * This either checks to see if a sample point already exists in the
         * curve and deletes it if it exists already, or it sorts through the
         * list and deletes any other point that has the same input value as the
         * passed in curve point.
         *
         * Accepts : pCurvePt - the point to be validated.
         *
         * In other words it gives precedence to points on the
         * 'curve' to keep the constraint that for any input value there is
         * only one output value.
         *
         * Returns : void
         * Externals : 
         */

        public void ValidateSamplePoint(CCurvePt pCurvePt)
        {
            bool f_dup = false;
            double w_input, w_output;

            double d_input = pCurvePt.GetInput();
            for (int i = 0; i < GetPairCount(); i++)
            {
                // Reference comparison: the passed point is skipped, so only a different point
                // with the same input counts as a duplicate.
                if (m_pcptPoints[i] != pCurvePt)
                {
                    GetPairValue(i, out w_input, out w_output);
                    if (CVCurveFit.FLOATS_EQUAL(w_input, d_input))
                    {
                        f_dup = true;
                        break;
                    }
                }
            }

            // On a duplicate, the passed point itself is removed and the other point stays.
            if (f_dup)
            {
                for (int i = 0; i < GetPairCount(); i++)
                {
                    if (m_pcptPoints[i] == pCurvePt)
                    {
                        DeleteSamplePair(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Start values are appended in order. For multi-peak fits they must come in whole groups:
        /// 3 per Gaussian peak, 4 per Cauchy peak.
        /// </summary>
        public void AddStartParam(double dParam)
        {
            m_ParamList.AddTail(dParam);
        }

        public int GetNumStartParams()
        {
            return m_ParamList.GetCount();
        }

        public string GetFitTypeAsString()
        {
            switch (m_usFitType)
            {
                case CFIT_EXPONENTIAL: return "Exponential (y = a e^(bx) + c)";
                case CFIT_TRANS_LOGQUAD: return "Log Quadratic (y = a (logT)^2 + b logT + c)";
                case CFIT_TRANS_LOGQUAD_ZERO: return "Log Quadratic (y = a (logT)^2 + b logT + 0)";
                case CFIT_QUADRATIC: return "Quadratic (y = a x^2 + b x + c)";
                case CFIT_QUADRATIC_ZERO: return "Quadratic (y = a x^2 + b x + 0)";
                case CFIT_TRANS_LOGLIN: return "Log Linear (y = a logT + b)";
                case CFIT_TRANS_LOGLIN_ZERO: return "Log Linear (y = a logT + 0)";
                case CFIT_LINEAR: return "Linear (y = a x + b)";
                case CFIT_LINEAR_ZERO: return "Linear (y = a x + 0)";
                case CFIT_LINEARLOG: return "Linear Log (ln y = a x + b)";
                case CFIT_LINEARLOG_ZERO: return "Linear Log (ln y = a x + 0)";
                case CFIT_GAUSSIAN: return "Gaussian";
                case CFIT_MULTI_GAUSSIAN: return "Gaussian";
                case CFIT_CUBICSPLINE: return "Cubic Spline";
                case CFIT_CUBICSPLINE_ZERO: return "Cubic Spline (through Zero)";
                case CFIT_LAGRANGE_FIRST_ORDER: return "First-Order Lagrange";
                case CFIT_LAGRANGE_FIRST_ORDER_ZERO: return "First-Order Lagrange (through Zero)";
                default: return "";
            }
        }

        public void GetFitTypeFromString(string typeString)
        {
            if (typeString == "Exponential (y = a e^(bx) + c)")
                m_usFitType = CFIT_EXPONENTIAL;
            else if (typeString == "Log Quadratic (y = a (logT)^2 + b logT + c)")
                m_usFitType = CFIT_TRANS_LOGQUAD;
            else if (typeString == "Log Quadratic (y = a (logT)^2 + b logT + 0)")
                m_usFitType = CFIT_TRANS_LOGQUAD_ZERO;
            else if (typeString == "Quadratic (y = a x^2 + b x + c)")
                m_usFitType = CFIT_QUADRATIC;
            else if (typeString == "Quadratic (y = a x^2 + b x + 0)")
                m_usFitType = CFIT_QUADRATIC_ZERO;
            else if (typeString == "Log Linear (y = a logT + b)")
                m_usFitType = CFIT_TRANS_LOGLIN;
            else if (typeString == "Log Linear (y = a logT + 0)")
                m_usFitType = CFIT_TRANS_LOGLIN_ZERO;
            else if (typeString == "Linear (y = a x + b)")
                m_usFitType = CFIT_LINEAR;
            else if (typeString == "Linear (y = a x + 0)")
                m_usFitType = CFIT_LINEAR_ZERO;
            else if (typeString == "Linear Log (ln y = a x + b)")
                m_usFitType = CFIT_LINEARLOG;
            else if (typeString == "Linear Log (ln y = a x + 0)")
                m_usFitType = CFIT_LINEARLOG_ZERO;
            else if (typeString == "Gaussian")
                m_usFitType = CFIT_GAUSSIAN;
            else if (typeString == "Gaussian")
                m_usFitType = CFIT_MULTI_GAUSSIAN;
            else if (typeString == "Cubic Spline")
                m_usFitType = CFIT_CUBICSPLINE;
            else if (typeString == "Cubic Spline (through Zero)")
                m_usFitType = CFIT_CUBICSPLINE_ZERO;
            else if (typeString == "First-Order Lagrange")
                m_usFitType = CFIT_LAGRANGE_FIRST_ORDER;
            else if (typeString == "First-Order Lagrange (through Zero)")
                m_usFitType = CFIT_LAGRANGE_FIRST_ORDER_ZERO;

            // A string that matches nothing leaves the fit type unchanged, and the parameters are
            // re-created for that type.
            m_iNofParams = GetParameterCountFromFitType(m_usFitType);
            if (m_iNofParams > 0)
                m_pdOptimalParams = new double[m_iNofParams];
        }

        public double GetRSquared()
        {
            return m_sFitStatus.dRSquared;
        }

        public string GetRSquaredStr()
        {
            if (m_usFitType == CFIT_CUBICSPLINE || m_usFitType == CFIT_CUBICSPLINE_ZERO ||
                m_usFitType == CFIT_LAGRANGE_FIRST_ORDER || m_usFitType == CFIT_LAGRANGE_FIRST_ORDER_ZERO)
            {
                // Interpolation types have no R², so the text says N/A.
                return "N/A";
            }

            // Four decimals: an R² of 0.98765 shows as "0.9877".
            return m_sFitStatus.dRSquared.ToString("F4");
        }

    }
}
