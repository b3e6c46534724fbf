/*
 * Models a curve as the sum of components, each carrying three parameters, and fits those
 * parameters to the curve's sample points. Fit seeds components from start parameters, runs
 * CCurveFit over (index, value) samples, spreads the optimal parameters back over the active
 * components, then rebuilds the summed points and each component's handles. Resize handles on the
 * components are hit-tested for mouse interaction, and the current and previous selections are
 * kept so the previous one's component is searched first. Components can also be sorted by mean,
 * deleted by index, or deactivated when their parameters fall outside bounds derived from the
 * point count.
 */
using System.Linq;

namespace CALTADEX.Port.D
{
    class CFittedCurve : CCurve
    {
        public enum eHandleCommand
        {
            HC_NOTHING,
            HC_SET_SELECTED_HANDLE,
            HC_TOGGLE_PARENT
        };

        /// <summary>
        /// SortComponents compares its integer argument with SC_MEAN_VALUE, so passing any other
        /// value leaves the order unchanged.
        /// </summary>
        public enum eSortCriteria
        {
            SC_MEAN_VALUE,
            SC_HEIGHT_VALUE
        };

        public CFittedCurve(int numPoints = 0, double[] pPoints = null)
            : base(numPoints, pPoints)
        {
            m_nFitType              = 18;
            m_pSelectedHandle       = null;
            // Must stay equal to the validator's parameter count of three, or SetConstraints
            // rejects the bounds built in DeactivateInvalidComponents.
            paramsPerComponent      = 3;
            m_pLastSelectedHandle   = null;
        }

        public int GetNumComponents()
        {
            return m_ComponentList.GetCount();
        }

        public int GetFitType()
        {
            return m_nFitType;
        }

        public bool HasSelectedHandle()
        {
            return (m_pSelectedHandle != null);
        }

        /// <summary>
        /// True only when no component is inactive, which includes an empty list.
        /// </summary>
        public bool IsActive()
        {
            POSITION<CComponent> pos = m_ComponentList.GetHeadPosition();

            while (pos != null)
            {
                if (!m_ComponentList.GetNext(ref pos).IsActive()) return false;
            }

            return true;
        }

        public POSITION<CComponent> GetHeadComponentPosition()
        {
            return (m_ComponentList.GetHeadPosition());
        }

        public POSITION<CComponent> GetTailComponentPosition()
        {
            return (m_ComponentList.GetTailPosition());
        }

        public CComponent GetNextComponent(POSITION<CComponent> aPos)
        {
            return (m_ComponentList.GetNext(ref aPos));
        }

        public CComponent GetPrevComponent(POSITION<CComponent> aPos)
        {
            return (m_ComponentList.GetPrev(ref aPos));
        }
        
        /// <summary>
        /// Appends one component per parameter triple. Component l_i receives the array from offset
        /// 3 * l_i onward, so with two components the second gets pParams starting at index 3.
        /// </summary>
        public void Initialise(int numComponents, double[] pParams)
        {
            if (numComponents < 1 || pParams == null) return;

            for (int l_i = 0; l_i < numComponents; l_i++)
            {
                CComponent pNewComponent = new CComponent();

                if (pNewComponent != null)
                {
                    // skip paramsPerComponent * l_i doubles in pParams
                    double[]  componentParams = pParams.Skip(paramsPerComponent * l_i).ToArray();

                    pNewComponent.CreateParams(componentParams);
                    m_ComponentList.AddTail(pNewComponent);
                }
            }
        }

        public bool PointInHandle(ref CPoint point, ICoordConverter pConvert, CResizeHandle.eHandleCommand action = CResizeHandle.eHandleCommand.HC_DO_NOTHING)
        {       
            CResizeHandle   pHandle     = null;

            // The component owning the previous selection gets first chance at the hit, so
            // overlapping handles resolve in its favour.
            if (m_pLastSelectedHandle != null)
            {
                pHandle = m_pLastSelectedHandle.GetParentComponent().PointInHandle(point, pConvert, action);

                if (DoHandleCommand(pHandle, action))
                {
                    return true;
                }
            }
            
            
            // Otherwise components are tried from head to tail and the first one reporting a
            // handle wins.
            POSITION<CComponent> pos = m_ComponentList.GetHeadPosition();

            while (pos != null)
            {           
                pHandle = m_ComponentList.GetNext(ref pos).PointInHandle(point, pConvert, action);

                if (DoHandleCommand(pHandle, action))
                {
                    return true;
                }
            }

            return false;
        }

        public bool DoHandleCommand(CResizeHandle pHandle, CResizeHandle.eHandleCommand action)
        {
            // Any non-null handle counts as a hit. Only the select action changes state, shifting
            // the current selection into the previous slot before storing the new handle.
            if (pHandle != null)
            {
                if (action == CResizeHandle.eHandleCommand.HC_SET_SELECTED_HANDLE)
                {
                    m_pLastSelectedHandle = m_pSelectedHandle;
                    m_pSelectedHandle = pHandle;
                }
                return true;
            }
            return false;
        }

        public bool MoveSelectedHandle(double dX, double dY)
        {
            if (m_pSelectedHandle != null)
            {
                m_pSelectedHandle.GetParentComponent().MoveHandle(m_pSelectedHandle, dX, dY);

                return true;
            }
            return false;
        }

        public void UpdatePoints()
        {
            // Each output point is the sum of every component's value at that index, whether or
            // not the component is active; with no components all points are zero.
            if (m_nNumPoints < 1) return;

            double[] pPoints = new double[m_nNumPoints];

            for (int l_i = 0; l_i < m_nNumPoints; l_i++)
            {
                pPoints[l_i] = 0.0f;
            }

            POSITION<CComponent> pos = m_ComponentList.GetHeadPosition();
            CComponent pComponent = null;

            while (pos != null)
            {
                pComponent = m_ComponentList.GetNext(ref pos);
                for (int l_i = 0; l_i < m_nNumPoints; l_i++)
                {
                    pPoints[l_i] += pComponent.CalcComponentPoint(l_i);
                }
            }
            SetPoints(m_nNumPoints, pPoints);
        }

        public void Fit(int nFitType, double[] pParams, int nNumParams, bool bInitOnly)
        {
            m_nFitType = nFitType;

            // Components are built from the start parameters only while every component is active,
            // including the case of an empty list.
            if (IsActive())
            {
                Initialise(nNumParams / paramsPerComponent, pParams);
            }
            if (bInitOnly)
            {
                UpdatePoints();
                UpdateHandles();
                return;
            }

            CCurveFit pFit = new CCurveFit();

            for (int i = 0; i < m_nNumPoints; i++)
            {
                // Sample x values are the point indices 0 to m_nNumPoints - 1, so fitted means and
                // widths are measured in index units.
                pFit.AddSamplePair(i, m_pPoints[i],null,false,true);
            }

            for (int l_i = 0; l_i < nNumParams; l_i++)
            {
                pFit.AddStartParam(pParams[l_i]);
            }

            double dRMSError = 0.0;

            pFit.Fit(nFitType, out dRMSError);

            double [] pTemp = new double [nNumParams];

            pFit.GetOptimalParameters(pTemp, nNumParams);

            double[] pSave = new double[nNumParams];

            for (int l_i = 0; l_i < nNumParams; l_i++)
            {
                pSave[l_i] = pTemp[l_i];
            }
            // The optimal values are handed out in list order, three per active component, and the
            // curve is then redrawn from them.
            SetOptimalParams(pSave);
            UpdatePoints();
            UpdateHandles();
        }

        public int GetSelectedComponentIndex()
        {
            // Returns -1 when nothing is selected or the selected handle's component is no longer
            // in the list.
            if (m_pSelectedHandle == null) return -1;

            POSITION<CComponent> pos = m_ComponentList.GetHeadPosition();
            int nIndex = 0;

            while (pos != null)
            {
                if (m_pSelectedHandle.GetParentComponent() == m_ComponentList.GetNext(ref pos))
                {
                    return nIndex;
                }
                nIndex++;
            }

            return -1;
        }

        public void DeleteComponent(int nIndex)
        {
            if (nIndex < 0 || nIndex > m_ComponentList.GetCount() - 1) return;

            POSITION<CComponent> pos = m_ComponentList.FindIndex(nIndex);

            if (pos != null)
            {
                m_ComponentList.RemoveAt(pos);
                // Forgets the previous selection so the next PointInHandle call starts its search
                // at the head of the list.
                m_pLastSelectedHandle = null;
            }
        }

        public void SortComponents(int nSortCriteria)
        {
            POSITION<CComponent> pos1 = null;
            POSITION<CComponent> pos2 = null;

            if (nSortCriteria == (int)eSortCriteria.SC_MEAN_VALUE)
            {
                // Selection sort on mean: for each slot i, the smallest mean among positions i
                // onward is removed and reinserted before position i. For means 5, 2 and 8, pass 0
                // moves the 2 to the front, giving 2, 5, 8. Strict less-than keeps the earliest of
                // equal means, and when the minimum is already at i, it goes back into the same
                // place.
                for (int i = 0; i < m_ComponentList.GetCount() - 1; i++)
                {
                    pos2 = m_ComponentList.FindIndex(i);

                    for (int j = i + 1; j < m_ComponentList.GetCount(); j++)
                    {
                        pos1 = m_ComponentList.FindIndex(j);

                        if (m_ComponentList.GetAt(pos1).GetOptimalMean() < m_ComponentList.GetAt(pos2).GetOptimalMean())
                        {
                            pos2 = pos1;
                        }
                    }
                    CComponent pComp = m_ComponentList.GetAt(pos2);
                    m_ComponentList.RemoveAt(pos2);
                    m_ComponentList.InsertBefore(m_ComponentList.FindIndex(i), pComp);
                }
            }
        }

        public double GetMaxValue()
        {
            // Starting at zero means an empty or all-negative curve reports 0 rather than its true
            // maximum.
            double dMax = 0.0;

            for (int i = 0; i < m_nNumPoints; i++)
            {
                if (m_pPoints[i] > dMax) dMax = m_pPoints[i];
            }
            return dMax;
        }

        public void SetOptimalParams(double[] pParams)
        {
            if (pParams == null) return;

            POSITION<CComponent> pos = m_ComponentList.GetHeadPosition();
            int nIndex = 0;
            CComponent pComponent = null;

            while (pos != null)
            {
                pComponent = m_ComponentList.GetNext(ref pos);

                // Inactive components are skipped without consuming parameters: for active A,
                // inactive B and active C, A reads from index 0 and C from index 3.
                if(pComponent.IsActive())
                {
                    double[] componentParams = pParams.Skip(nIndex).ToArray();
                    pComponent.SetOptimalParams(componentParams);
                    nIndex += paramsPerComponent;
                }
            }
        }

        public void UpdateHandles()
        {
            POSITION<CComponent> pos = m_ComponentList.GetHeadPosition();

            while (pos != null)
            {
                m_ComponentList.GetNext(ref pos).UpdateHandles();
            }
        }
        public bool DeactivateInvalidComponents()
        {
            bool bReturn = false;

            POSITION<CComponent> pos = m_ComponentList.GetHeadPosition();
            double[] pdMinValues = null;
            double[] pdMaxValues = null;

            // Bounds are rebuilt on each call because the mean and width limits depend on the
            // current number of points.
            CreateParameterConstraints(out pdMinValues, out pdMaxValues);

            CComponentValidater componentValidater = new CComponentValidater(paramsPerComponent, pdMinValues, pdMaxValues);

            while (pos != null)
            {
                CComponent pComponent = m_ComponentList.GetNext(ref pos);

                // Every component is rechecked, including ones already inactive; the result is
                // true when at least one component failed the check.
                if (!componentValidater.IsValid(pComponent))
                {
                    pComponent.SetActive(false);
                    bReturn = true;
                }
            }
            return bReturn;
        }



        public void SetSelectedHandleNull()
        {
            // Keeps the released handle as the previous selection, so its component is still
            // searched first by PointInHandle.
            m_pLastSelectedHandle = m_pSelectedHandle;
            m_pSelectedHandle = null;
        }

        public bool CreateParameterConstraints(out double[] pdMinValues, out double[] pdMaxValues)
        {
            pdMinValues = new double[paramsPerComponent];
            pdMaxValues = new double[paramsPerComponent];

            pdMinValues[0] = 0.0;
            pdMinValues[1] = 0.0;
            pdMinValues[2] = 0.0;

            // Height is unbounded above, the mean must lie within the point count and the width
            // within half of it; with 200 points, the mean may reach 200 and the width 100.
            pdMaxValues[0] = double.MaxValue;
            pdMaxValues[1] = GetNumPoints();
            pdMaxValues[2] = GetNumPoints() / 2;

            return true;
        }

        /// <summary>
        /// Order matters: parameter arrays map onto active components in this order, and indices
        /// returned by GetSelectedComponentIndex refer to it.
        /// </summary>
        private CTypedPtrList<CComponent>      m_ComponentList = new CTypedPtrList<CComponent>();
        private CResizeHandle                  m_pSelectedHandle;
        private CResizeHandle                  m_pLastSelectedHandle;
        private int                            m_nFitType;
        private int paramsPerComponent;
    }
}
