/*
 * Holds a resize handle's position in document coordinates with its owning component, and
 * hit-tests view-space points against a small square around that position after converting it
 * through the supplied coordinate converter.
 */
namespace CALTADEX.Port.D
{
    class CResizeHandle
    {
        public const int RH_SIZE = 4;

        public enum eHandleCommand
        {
            HC_DO_NOTHING,
            HC_SET_SELECTED_HANDLE,
            HC_TOGGLE_PARENT_ACTIVE
        }

        private CComponent m_pParent;
        private double m_dPositionX;
        private double m_dPositionY;

        public CResizeHandle(CComponent pParent = null, double dPosX = 0, double dPosY = 0)
        {
            m_pParent = pParent;
            m_dPositionX = dPosX;
            m_dPositionY = dPosY;
        }

        public void SetXPosition(double dX)
        {
            m_dPositionX = dX;
        }

        public void SetYPosition(double dY)
        {
            m_dPositionY = dY;
        }

        public double GetXPosition()
        {
            return m_dPositionX;
        }

        public double GetYPosition()
        {
            return m_dPositionY;
        }

        public CComponent GetParentComponent()
        {
            return m_pParent;
        }

        public bool PointInHandle(CPoint point, ICoordConverter pConvert, eHandleCommand a = eHandleCommand.HC_DO_NOTHING)
        {
            double ax = m_dPositionX;
            double ay = m_dPositionY;
            // A negative X marks a handle that is not placed, so no point can hit it.
            if (m_dPositionX < 0)
            {
                return false;
            }
            pConvert.DocToView(ref ax, ref ay);
            // The box spans RH_SIZE view pixels on each side of the converted centre, so its size
            // does not change with zoom.
            CRect r = CRect.r(DoubleToInt(ax - RH_SIZE), DoubleToInt(ay - RH_SIZE), DoubleToInt(ax + RH_SIZE), DoubleToInt(ay + RH_SIZE));
            r.NormalizeRect();
            return r.PtInRect(point);
        }

        private static int DoubleToInt(double d)
        {
            // Adds 0.5 then truncates: 3.5 gives 4, but truncation goes toward zero for negatives,
            // so -2.7 gives -2.
            return (int)(d + 0.5);
        }

    }
}
