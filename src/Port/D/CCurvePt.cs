/*
 * Represents one sample point of a curve fit: an input/output pair, an outlier flag set by fitting
 * code, an optional on-screen rectangle and a selection flag. Scale methods multiply the stored
 * values in place, and the position methods keep m_bHasPosition in step with whether the rectangle
 * is meaningful.
 */
namespace CALTADEX.Port.D
{
    public class CCurvePt
    {
        private double m_dInput;
        private double m_dOutput;
        private bool m_bOutlier;
        private CRect m_rectPosition;
        private bool m_bHasPosition;
        private bool m_bSelected; // stores whether this point is selected or not
        public CCurvePt()
        {
            m_bOutlier = false;
            m_bHasPosition = false;
            m_bSelected = false;
            m_rectPosition.left = 0;
            m_rectPosition.top = 0;
            m_rectPosition.right = 0;
            m_rectPosition.bottom = 0;
        }

        /// <summary>
        /// Copies the values, outlier flag and position from src but not m_bSelected, so the target
        /// keeps its own selection state.
        /// </summary>
        public void copy(CCurvePt src)
        {
            m_dInput = src.m_dInput;
            m_dOutput = src.m_dOutput;
            m_bOutlier = src.m_bOutlier;
            m_bHasPosition = src.m_bHasPosition;
            m_rectPosition = src.m_rectPosition;
        }



        public void SetInput(double new_input) { m_dInput = new_input; }
        public void SetOutput(double new_output) { m_dOutput = new_output; }
        public void SetOutlier(bool new_outlier) { m_bOutlier = new_outlier; }
        public double GetInput() { return m_dInput; }
        public double GetOutput() { return m_dOutput; }
        public bool GetOutlier() { return m_bOutlier; }
        public void ScaleInput(double dScaleFactor) { m_dInput *= dScaleFactor; }
        public void ScaleOutput(double dScaleFactor) { m_dOutput *= dScaleFactor; }

        public bool HasPosition() { return m_bHasPosition; }
        /// <summary>
        /// The stored rectangle is always returned; the result says whether it is valid, so check
        /// it before using rectPosn.
        /// </summary>
        public bool GetPosition(out CRect rectPosn) { rectPosn = m_rectPosition; return m_bHasPosition; }
        public void SetPosition(CRect newRectPosn) { m_rectPosition = newRectPosn; m_bHasPosition = true; }
        /// <summary>
        /// A point becomes a zero-size rectangle: (3,7) gives left=right=3 and top=bottom=7.
        /// </summary>
        public void SetPosition(CPoint newPtPosn) { m_rectPosition.left = m_rectPosition.right = newPtPosn.x; m_rectPosition.top = m_rectPosition.bottom = newPtPosn.y; m_bHasPosition = true; }
        /// <summary>
        /// With no argument the position is cleared and the point is deselected; the old rectangle
        /// stays but is reported invalid.
        /// </summary>
        public void SetPosition() { m_bHasPosition = false; m_bSelected = false; }

        public void SelectPoint(bool bSelect) { m_bSelected = bSelect; }
        public bool IsSelected() { return m_bSelected; }
    }
}
