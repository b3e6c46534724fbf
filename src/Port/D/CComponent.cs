using System;
using System.Linq;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// Holds one bell-shaped curve as three parameters (height, centre, width) plus three drag
    /// handles; the optimal set is edited, the start set is kept for ResetOptimalParams.
    /// </summary>
    class CComponent
    {
        protected double[] m_pOptimalParams;//max height = 0, x mean = 1, x surface sd = 2
        protected double[] m_pStartParams;
        protected int m_nNumParams;
        protected bool m_bActive;
        protected CResizeHandle m_pTopHandle;
        protected CResizeHandle m_pRightHandle;
        protected CResizeHandle m_pLeftHandle;
        protected bool heightEdited;
        protected bool centreEdited;
        protected bool widthEdited;
        public const int TOP_HANDLE = 0;
        public const int LEFT_HANDLE = 1;
        public const int RIGHT_HANDLE = 2;

        public void ToggleActive() { m_bActive = !m_bActive; }
        public void SetActive(bool bActive = true) { m_bActive = bActive; }
        public bool IsActive() { return m_bActive; }

        public CComponent()
        {
            m_nNumParams = 3;
            m_pOptimalParams = null;
            m_pStartParams = null;
            m_bActive = true;
            m_pTopHandle = new CResizeHandle(this, 0, 0);
            m_pLeftHandle = new CResizeHandle(this, 0, 0);
            m_pRightHandle = new CResizeHandle(this, 0, 0);
            heightEdited = false;
            centreEdited = false;
            widthEdited = false;
        }

        public void CreateParams(double[] pParams)
        {
            if (pParams == null)
                return;
            // Allocates both arrays before copying into them; a null input leaves any earlier
            // arrays untouched.
            m_pOptimalParams = new double[m_nNumParams];
            m_pStartParams = new double[m_nNumParams];
            SetOptimalParams(pParams);
            SetStartParams(pParams);
        }

        public void SetOptimalParams(double[] pParams)
        {
            if (pParams == null)
                return;
            // Reads the first m_nNumParams (3) entries, so a shorter array throws. The arrays must
            // already exist, which CreateParams ensures.
            for (int i = 0; i < m_nNumParams; i++)
                m_pOptimalParams[i] = pParams[i];
            // Centre and width are rounded to whole pixels, so 12.5 becomes 13 and 12.4 becomes
            // 12; height keeps its fraction. The cast truncates toward zero, so -2.6 becomes -2,
            // not -3.
            m_pOptimalParams[1] = (int)(pParams[1] + 0.5);
            m_pOptimalParams[2] = (int)(pParams[2] + 0.5);
        }

        public void SetStartParams(double[] pParams)
        {
            if (pParams == null)
                return;
            for (int i = 0; i < m_nNumParams; i++)
                m_pStartParams[i] = pParams[i];
            m_pStartParams[1] = (int)(pParams[1] + 0.5);
            m_pStartParams[2] = (int)(pParams[2] + 0.5);
        }

        /// <summary>
        /// Throws if CreateParams has not yet run with a non-null array.
        /// </summary>
        public void ResetOptimalParams()
        {
            for (int i = 0; i < m_nNumParams; i++)
                m_pOptimalParams[i] = m_pStartParams[i];
        }

        public CResizeHandle PointInHandle(CPoint point, ICoordConverter pConvert, CResizeHandle.eHandleCommand action)
        {
            if (m_pTopHandle == null || m_pRightHandle == null || m_pLeftHandle == null)
                return null;//there are no handles to check.
            CResizeHandle pFoundHandle = null;
            // Checking order decides which handle wins when handles overlap, for example when the
            // curve is narrow: top, then right, then left. Hit tests here always pass
            // HC_DO_NOTHING, so only this method acts on the command.
            if (m_pTopHandle.PointInHandle(point, pConvert, CResizeHandle.eHandleCommand.HC_DO_NOTHING)) //first check the top handle
                pFoundHandle = m_pTopHandle;
            else if (m_pRightHandle.PointInHandle(point, pConvert, CResizeHandle.eHandleCommand.HC_DO_NOTHING))
            {//if that's not it, check the Right and left handles.
                pFoundHandle = m_pRightHandle;
            }
            else if (m_pLeftHandle.PointInHandle(point, pConvert, CResizeHandle.eHandleCommand.HC_DO_NOTHING))
            {//if that's not it, check the Right and left handles.
                pFoundHandle = m_pLeftHandle;
            }
            // Toggling happens only when a handle was actually hit.
            if (pFoundHandle != null && action == CResizeHandle.eHandleCommand.HC_TOGGLE_PARENT_ACTIVE)
                ToggleActive();
            return pFoundHandle;
        }

        public CResizeHandle GetHandle(int nType)
        {
            switch (nType)
            {
                case TOP_HANDLE:
                    return m_pTopHandle;
                case LEFT_HANDLE:
                    return m_pLeftHandle;
                case RIGHT_HANDLE:
                    return m_pRightHandle;
                default:
                    return null;
            }
        }

        /* Class CComponent stores 3 parameters that define a Gaussian Curve.  It also stores
           3 handles, that allow the curve to be manipulated by the user in the visualization section.
           The handles are top, left and right.  The top handle allows the user to position the peak 
           of the curve (the x and y position.  The left and right handles allow the width of the 
           curve to be modified. To modify the x and y position of the top handle, simply set the
           appropriate parameter (index 0 for the y-position or height of the curve and index 1
           for the x position of the middle of the curve).  In addition, the left and right handles
           SHOULD always be at the same y position as the top handle.  In addition the left handle
           should always have an x position equal to the distance from the x position of the top 
           handle.  If either of these two conditions is not satisfied, the algorithm that recomputes
           the Gaussian Curve from the updated parameters MAY not function correctly.
        */
        public double CalcComponentPoint(double x)
        {//calculates the gaussian curve point at a given x based on the curve parameters.
            // The divisor is width squared, with no factor of two, so at x = centre ± width the
            // value is height·e⁻¹, about 0.37·height. A zero width yields a flat zero curve
            // instead of dividing by zero.
            double div = Math.Pow(m_pOptimalParams[2], 2);
            if (div == 0)
                return 0;
            double exponent = -Math.Pow(x - m_pOptimalParams[1], 2) / div;
            // Below e⁻²⁰⁰ the result is negligible, so it is cut to exactly 0.
            if (exponent < -200)
                return 0;
            return m_pOptimalParams[0] * Math.Exp(exponent);
        }

        public void MoveHandle(CResizeHandle pHandle, double dX, double dY)
        {
            if (pHandle == m_pTopHandle)
            {//ok they want to move the top handle, update the parameters
                // Moving the peak changes height and centre but keeps the width, so the side
                // handles move with it once UpdateHandles runs.
                m_pOptimalParams[0] = dY;
                m_pOptimalParams[1] = dX;
                heightEdited = true;
                centreEdited = true;
            }
            else if (pHandle == m_pRightHandle)
            {//user wants to move the right handle.
                // Clamps the right handle to at least centre+1; for centre 50, dragging to 40
                // gives width 1, not 10. This keeps the width from reaching zero.
                if (dX - m_pOptimalParams[1] < 1)//don't allow it to get within 1 pixel of the middle-this would cause problems.
                    dX = m_pOptimalParams[1] + 1;
                m_pOptimalParams[2] = Math.Abs(dX - m_pOptimalParams[1]);//x width is the distance from the middle to this handle's new position
                widthEdited = true;
            }
            else if (pHandle == m_pLeftHandle)
            {//user wants to move the left handle.
                // Mirror of the right-handle clamp, so the left handle stays at or below centre-1.
                if (m_pOptimalParams[1] - dX < 1)//don't allow it to get within 1 pixel of the middle-this would cause problems.
                    dX = m_pOptimalParams[1] - 1;
                m_pOptimalParams[2] = Math.Abs(dX - m_pOptimalParams[1]);//x width is the distance from the middle to this handle's new position
                widthEdited = true;
            }
            // Runs for any handle, including one that belongs to no curve; the parameters are then
            // unchanged and the handles are only refreshed.
            UpdateHandles();
        }

        /* Repositions all the handles of this curve based on the parameters of the gaussian curve.  Since
           a single pixel change of the middle of the curve can have a large effect on shape, these handles
           should always be fairly accurate, but MAY have small rounding errors.
        */
        public bool UpdateHandles()
        {
            if (m_pTopHandle == null || m_pRightHandle == null || m_pLeftHandle == null)
                return false;//there are no handles to update.
            m_pTopHandle.SetXPosition(m_pOptimalParams[1]);//sets the top handle's x to the middle of the curve
            m_pTopHandle.SetYPosition(m_pOptimalParams[0]);//sets the top handle's y to the height of the curve
            // Side handles sit where the curve is about 0.37 of its height, as CalcComponentPoint
            // computes, so they lie below the peak.
            m_pRightHandle.SetXPosition(m_pOptimalParams[1] + m_pOptimalParams[2]);//sets the right handle's x to the middle + the width
            m_pRightHandle.SetYPosition(CalcComponentPoint(m_pOptimalParams[1] + m_pOptimalParams[2]));//sets the right handle's y to the curve's y at the right handle's x
            m_pLeftHandle.SetXPosition(m_pOptimalParams[1] - m_pOptimalParams[2]);//sets the left handle's x to the middle - the width
            m_pLeftHandle.SetYPosition(CalcComponentPoint(m_pOptimalParams[1] - m_pOptimalParams[2]));//sets the left handle's y to the curve's y at the left handle's x
            return true;
        }

        public double GetStartMean() { return m_pStartParams[1]; }
        public double GetStartHeight() { return m_pStartParams[0]; }
        public double GetStartWidth() { return m_pStartParams[2]; }
        public double GetOptimalMean() { return m_pOptimalParams[1]; }
        public double GetOptimalHeight() { return m_pOptimalParams[0]; }
        public double GetOptimalWidth() { return m_pOptimalParams[2]; }
    }
}
