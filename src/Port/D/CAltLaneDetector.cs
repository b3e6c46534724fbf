/*
 * Finds lanes in a region of a TIFF by cropping the image, running a gap detector through a fixed
 * sequence of steps, and turning the detected gaps into an area of interest, a lane count, a lane
 * width and a lane fill percentage. DetectLanes resets the outputs, loads the crop and derives
 * every attribute from the gap detector's final state, so the getters and FillLaneMatrix depend on
 * it having run. OTPtoLTP and LTPtoOTP move points between original pixels and the reduced,
 * cropped image, using the image rectangle origin and the TIFF's memory reduction factor. The lane
 * centre matrix is filled either from the gap detector or from a chain of lanes.
 */
using CALTADEX.Port.D;

namespace CALTADEX.Port.D
{
    class CAltLaneDetector
    {
        /// <summary>
        /// m_pTiffa holds the whole source image, and m_pTiff holds the crop taken from it by
        /// LoadImage, which is what the gap detector works on.
        /// </summary>
        protected CTiff? m_pTiffa;
        protected CTiff.CroppedTiff? m_pTiff;
        /// <summary>
        /// Stays 0 until LoadImage sets it, and OTPtoLTP divides by it, so an image must be loaded
        /// before any conversion.
        /// </summary>
        protected int m_TiffReductionFactor;
        protected CRect m_ImageRect;
        protected CRect    m_AOI;
        protected float m_lane_width;
        protected int    m_percent_width;
        protected int    m_no_of_lanes;
        protected Lane? m_pFirstLane;
        protected int    m_ActualNoOfLanes;

        public float GetLaneWidth() { return m_lane_width;}
        public int GetPercentWidth() { return m_percent_width;} 
        public CRect GetAOI() { return m_AOI; }
        public CRect GetImageRect() { return m_ImageRect; }
        public int GetNoOfLanes() {return m_no_of_lanes;}
        public CLaneCentresMatrix GetLaneMatrix() { return m_LaneCentresMatrix;}
        public int GetActualNoOfLanes() { return m_ActualNoOfLanes;}
        public Lane? GetFirstLane() {return m_pFirstLane;}

        public void SetActualNoOfLanes(int LanesCreated) { m_ActualNoOfLanes = LanesCreated;}
        public void SetFirstLane(Lane? pFirstLane) { m_pFirstLane = pFirstLane;}

        protected CLaneGapDetector m_GapDetector = new CLaneGapDetector();
        protected CLaneCentresMatrix m_LaneCentresMatrix = new CLaneCentresMatrix();


        public CAltLaneDetector()
        {
            m_pTiffa = null;
            m_ImageRect = CRect.r(0,0,0,0);
            InitialiseOutputs();
        }

        public void LoadImage(CTiff pTiff, CRect image_rect)
        {
            m_pTiffa = pTiff;
            m_TiffReductionFactor = m_pTiffa.GetMemoryReductionFactor();
            m_ImageRect = image_rect;
            // Normalizing first puts left and top at the smaller coordinates, so the crop corners
            // and the origin used by the conversions agree even when the caller passes swapped
            // edges.
            m_ImageRect.NormalizeRect();
            CPoint topleft; CPoint bottomright;
            topleft.x = m_ImageRect.left;
            topleft.y = m_ImageRect.top;
            bottomright.x = m_ImageRect.right;
            bottomright.y = m_ImageRect.bottom;
            m_pTiff = m_pTiffa.GetImageRect(topleft, bottomright);
        }

        public bool DetectLanes(CTiff tiff, CRect image_rect, eAutoLaneType LaneType)
        {
            InitialiseOutputs();
            LoadImage(tiff, image_rect);
            CRect gap_detection_rect = new CRect();
            // The gap detector sees the whole crop in its own coordinates, from 0 to width-1 and
            // height-1 inclusive, so its results are in reduced, cropped (LTP) units.
            gap_detection_rect.SetRect(0,0,m_pTiff!.GetImageWidth()-1,m_pTiff!.GetImageHeight()-1);
            if (!m_GapDetector.SetInputs(m_pTiff!, gap_detection_rect))
                return false;
            // The detector stages run in this fixed order, and a named compareToReference snapshot
            // of the detector's array is taken between stages.
            if (!m_GapDetector.CreateInitialGaps()) // step 2
                return false;
            Port.compareToReference("step2", m_GapDetector.PortArray(), double.Parse, Port.cmpflt);
            m_GapDetector.IdentifyFalseGaps();
            m_GapDetector.RemoveFalseGaps(); // step 3
            Port.compareToReference("step3", m_GapDetector.PortArray(), double.Parse, Port.cmpflt);
            m_GapDetector.RemoveWrongIntermed();
            m_GapDetector.SelectGaps();
            m_GapDetector.DetermineInversion();
            m_GapDetector.CheckSides();
            Port.compareToReference("step4", m_GapDetector.PortArray(), double.Parse, Port.cmpflt);
            // The result is held in a variable so that the step5 snapshot is still taken when gap
            // width detection fails, before false is returned.
            bool gap_width_ok = m_GapDetector.DetermineGapWidth(); // step 4
            Port.compareToReference("step5", m_GapDetector.PortArray(), double.Parse, Port.cmpflt);
            if (!gap_width_ok)
                return false;
            m_GapDetector.CalculateDataQuality();
            m_GapDetector.AdjustGapsAuto(LaneType); // step 5
            Port.compareToReference("step6", m_GapDetector.PortArray(), double.Parse, Port.cmpflt);
            m_GapDetector.SetLaneCtrs();            // step 6
            Port.compareToReference("step7", m_GapDetector.PortArray(), double.Parse, Port.cmpflt);
            // Attributes are only filled on full success; any earlier false return leaves them as
            // InitialiseOutputs set them at the top of this method.
            DetermineLaneAttributes();
            return true;
        }

        public void InitialiseOutputs()
        {
            m_AOI = CRect.r(0,0,0,0);
            m_lane_width=0.0F; m_percent_width=0; m_no_of_lanes=0; m_ActualNoOfLanes=0; m_pFirstLane=null;
        }
        
        public bool UpdateMatrix(Lane pFirstLane, int NoOfLanes, int no_of_positions)
        {
            if (!m_LaneCentresMatrix.Initialise(NoOfLanes,no_of_positions,pFirstLane.GetTopLeftHandlePos()!.y,pFirstLane.GetLaneHeight()))
                return false;
            return m_LaneCentresMatrix.FillMatrixFromLanes(pFirstLane);
        }


        public bool AreLanesDarker(){
            // Inverted sense: when the gaps are darker, the lanes are the brighter parts, so
            // false; any other inversion reports darker lanes.
            if(m_GapDetector.GetInversion()==eGapType.GAPS_DARKER)
                return false; // gel is dark, so lanes are brighter, so return false
            return true;
        }


        void DetermineLaneAttributes()
        {
            // The bounding rect comes back in cropped, reduced coordinates and is mapped to
            // original pixels corner by corner.
            m_AOI = m_GapDetector.GetBoundingRect();
            m_AOI.TopLeft = LTPtoOTP(m_AOI.TopLeft);
            m_AOI.BottomRight = LTPtoOTP(m_AOI.BottomRight);

            m_no_of_lanes = m_GapDetector.GetLaneCount();
            m_lane_width = m_GapDetector.GetLaneWidth()*(m_TiffReductionFactor);

            // A single lane has no gap to subtract, so it is reported as filling its whole width.
            if (m_no_of_lanes == 1)
            {
                m_percent_width = 100;
                return;
            }

            // Non-gap share of the lane, rounded to nearest, widened by 2 and capped at 100. For
            // example, a scaled lane width of 40 and a gap width of 10 give 30/40*100 = 75; adding
            // 0.5 and truncating keeps 75, and 77 is stored.
            float gap_width = m_lane_width - (m_GapDetector.GetGapWidth()*(m_TiffReductionFactor));
            m_percent_width = (int)( gap_width / m_lane_width * 100.0F + 0.5 );
            m_percent_width = Math.Min(m_percent_width+2,100);
        }

        public CPoint OTPtoLTP(CPoint point)
        { // convert OTP to LTP
            // Subtracts the crop origin, then divides by the reduction factor with integer
            // division, which truncates. With left 100 and factor 2, x 151 becomes 25, and
            // LTPtoOTP maps 25 back to 150, not 151.
            point.x -= m_ImageRect.left;
            point.y -= m_ImageRect.top;
            point.x /= m_TiffReductionFactor;
            point.y /= m_TiffReductionFactor;
            return point;
        }

        public CPoint LTPtoOTP(CPoint point)
        { // convert LTP to OTP
            point.x *= m_TiffReductionFactor;
            point.y *= m_TiffReductionFactor;
            point.x += m_ImageRect.left;
            point.y += m_ImageRect.top;
            return point;
        }

        public void GetLanesRegularity(float[] RegularityMeasures)
        {
            m_LaneCentresMatrix.GetLanesRegularity(RegularityMeasures);
        }

        public void GetIntLaneCentres(IntegerMatrix pIntCentres, int RightEdge)
        {
            m_LaneCentresMatrix.GetIntLaneCentres(pIntCentres,RightEdge);
        }

        public void MakeLanesVertical()
        {
            m_LaneCentresMatrix.MakeLanesVertical();
        }

        public void WhichLanesAreStraight(CArray<bool> bStraightLanes)
        {
            m_LaneCentresMatrix.WhichLanesAreStraight(bStraightLanes);
        }

        public bool FillLaneMatrix(int no_of_positions, int ReductionFactor, int top_of_lanes, int lane_length)
        {
            CPoint tempPoint = CPoint.pt(0,top_of_lanes);

            // The top of the lanes is converted to cropped coordinates and the length is divided
            // by the reduction factor, so the matrix is built in the gap detector's units.
            if (!m_LaneCentresMatrix.Initialise(m_no_of_lanes, no_of_positions,OTPtoLTP(tempPoint).y,lane_length/m_TiffReductionFactor))
            {
                return false;
            }

            bool ok = m_LaneCentresMatrix.FillMatrixFromGapDetector(m_GapDetector);

            // convert to OTP
            if (ok)
            {
                // Each centre is mapped back to original pixels and then divided by the caller's
                // ReductionFactor. Height positions are converted only in the lane 0 pass; the
                // other lanes pass height 0 and discard the y result, so the shared heights are
                // not converted twice. The int cast drops the fractional part of each centre
                // before conversion.
                for (int i = 0; i < m_no_of_lanes; i++)
                {
                    for (int j = 0; j < no_of_positions; j++)
                    {
                        int height;
                        if (i == 0) height = m_LaneCentresMatrix.GetHeightPosition(j);
                        else height = 0;
                        float temp = m_LaneCentresMatrix[i,j];
                        CPoint temppoint = LTPtoOTP(CPoint.pt((int)(temp), height));
                        temp = temppoint.x / (float)ReductionFactor;
                        if (i == 0)
                        {
                            height = temppoint.y/ReductionFactor;
                            m_LaneCentresMatrix.SetHeightPosition(j, height);
                        }
                        m_LaneCentresMatrix[i,j] = temp;
                    }
                }
            }
            return ok;
        }
    }

}
