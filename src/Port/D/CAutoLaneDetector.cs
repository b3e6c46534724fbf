
/*
 * Detects lanes across up to four image channels: each channel is cropped with a zero border and
 * passed through edge detection, edge linking and region finding, and a shared CBands object then
 * clusters the regions of all channels into bands. From the clusters it derives an area of
 * interest, a lane count, a lane width, a fill percentage and a gel top, all in original pixels.
 * Points move between original (OTP), reduced (BLTP) and reduced bordered (LTP) coordinates.
 * GetTopOfGel and GetBottomOfGel scan channel 0's linked edges for a long edge line.
 */
namespace CALTADEX.Port.D
{
	class CAutoLaneDetector
	{
        /// <summary>
        /// Edge detection settings used for every channel: the Gaussian standard deviation and the
        /// lower and upper thresholds passed to DetectEdges.
        /// </summary>
        public const double	STANDARD_DEVIATION	 = 2.0;		
        public const int UPPER_THRESHOLD	 =  0;		    	
        public const int LOWER_THRESHOLD	 =  25; //gel threshold 60/255		
        /// <summary>
        /// Width of the zero border added around each crop; LTP and BLTP coordinates differ by
        /// exactly this amount on both axes.
        /// </summary>
        public const int BORDERWIDTH = 21;
        public const int nMAX_CHANNELS = 4;
        /// <summary>
        /// LoadImage overwrites these on every channel, so after DetectLanes they hold the last
        /// channel's values, and all conversions treat the channels as sharing them.
        /// </summary>
        private int m_TiffReductionFactor;
        private CRect m_ImageRect;
        private CBands m_Bands;
	    private CRect m_AOI;
        private float m_lane_width;
        private int m_percent_width;
        private int m_no_of_lanes;
        private Lane? m_pFirstLane;
        private int m_ActualNoOfLanes;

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

        /// <summary>
        /// Per-channel objects indexed by channel number; the constructor fills all nMAX_CHANNELS
        /// slots, so channel indexes up to 3 are always valid.
        /// </summary>
        private List<CTiff.CroppedTiff?> m_pTiffs					= new List<CTiff.CroppedTiff?>();
        private List<CCannyEdge> m_Edges				= new List<CCannyEdge>();
        private List<CLinkedEdges> m_LinkedEdges			= new List<CLinkedEdges>();
        private List<CEnclosedRegions> m_Regions				= new List<CEnclosedRegions>();
        private CLaneCentresMatrix m_LaneCentresMatrix	= new CLaneCentresMatrix();

        #pragma warning disable CA1806
        #pragma warning disable CS0219
        public CAutoLaneDetector()
        {
            m_ImageRect = CRect.r(0,0,0,0);
            // CBands receives the m_Regions list object itself before the loop below adds the
            // region finders to that list.
            m_Bands = new CBands(m_Regions);
            for (int i = 0; i < nMAX_CHANNELS; i++)
            {
                // Each channel's objects are chained: the linker takes that channel's edge
                // detector, and the region finder takes that linker plus the channel index. The
                // image slot starts as null until LoadImage fills it.
                CCannyEdge pEdges = new CCannyEdge();
                CLinkedEdges pLinkedEdges = new CLinkedEdges(pEdges);
                CEnclosedRegions pRegions = new CEnclosedRegions(pLinkedEdges, i);
                m_Edges.Add(pEdges);
                m_LinkedEdges.Add(pLinkedEdges);
                m_Regions.Add(pRegions);
                m_pTiffs.Add(null);
            }
            InitialiseOutputs();
        }
        #pragma warning restore CS0219
        #pragma warning restore CA1806
        public bool DetectLanes(CTiff[] TiffPaths, CRect image_rect, out int pTopOfGel)
        {
            // -1 marks the gel top as not found and is set before the channel-count check, so a
            // rejected call still writes the out parameter.
            pTopOfGel = -1;
            if(TiffPaths.Length > nMAX_CHANNELS)
                return false;
            InitialiseOutputs();
            // Each channel runs load, edge detection, linking and region finding in that order;
            // any failure calls TidyUp and returns false, leaving the outputs as InitialiseOutputs
            // set them.
            for (int nChannel = 0; nChannel < TiffPaths.Length; nChannel++)
            {
                Port.pushPrefix($"CH{nChannel}");
                if (!LoadImage(nChannel, TiffPaths[nChannel], image_rect))
                {
                    TidyUp();
                    return false;
                }
                if (!m_Edges[nChannel].DetectEdges(m_pTiffs[nChannel]!, STANDARD_DEVIATION, LOWER_THRESHOLD, UPPER_THRESHOLD))
                {
                    TidyUp();   
                    return false;
                }
                if(!m_LinkedEdges[nChannel].LinkEdges())
                {
                    TidyUp();
                    return false;
                }
                if (!m_Regions[nChannel].FindRegions(true))
                {
                    TidyUp();
                    return false;		// region is always bright
                }
                Port.popPrefix();
            }
            // Band finding runs once over the regions of all channels, after the loop;
            // ClusterBands also supplies the gel top in LTP units.
            if (!m_Bands.FindBandsWidth())
            {
                TidyUp();
                return false;
            }
            if (!m_Bands.ClusterBands(out pTopOfGel))
            {
                TidyUp();
                return false;
            }
            m_Bands.CheckClusters();

            if (!m_Bands.FindAOI())
            {
                TidyUp();
                return false;
            }
            m_AOI = m_Bands.GetAOI();
            
            // Half of 5% of the AOI height is passed as the vertical inflation: an AOI 200 high
            // gives an adjustment of 10, so 5 is passed.
            int adjustment = (int)(0.05 * m_AOI.Height()); // originally 2, now 5 percent of the height
            m_AOI.InflateRect(0, adjustment/2);

            m_AOI.TopLeft = LTPtoOTP(m_AOI.TopLeft);
            m_AOI.BottomRight = LTPtoOTP(m_AOI.BottomRight);

            // The AOI, now in original pixels, is clipped to the image rect shrunk vertically by
            // half of 2% of its height: an image 1000 high gives adjustment2 of 20, so 10 is
            // passed to DeflateRect.
            CRect imagerect = m_ImageRect;
            int adjustment2 = (int)(0.02 * m_ImageRect.Height());
            imagerect.DeflateRect(0, adjustment2/2);
            m_AOI.IntersectRect(m_AOI, imagerect);
            Port.compareToReference("resulting-aoi", new[] { m_AOI.left, m_AOI.top, m_AOI.right, m_AOI.bottom }, int.Parse);


            // A positive gel top is moved down by the same half adjustment used for the AOI, then
            // converted to original pixels and clamped so it is not above the image top.
            if(pTopOfGel>0)
                pTopOfGel = pTopOfGel + adjustment/2;// because a piece is cut off the top of the area reported to actual gel attributes if done relative to the original image
            CPoint point = new CPoint(0, pTopOfGel);
            point = LTPtoOTP(point);
            pTopOfGel = point.y;
            pTopOfGel = Math.Max(pTopOfGel, m_ImageRect.top);
            // 0 is reported as undetermined whenever the converted gel top lies below the AOI top.
            if(pTopOfGel > m_AOI.top)
                pTopOfGel = 0;	// top of gel hasn't been determined.

            DetermineLaneAttributes();

            // TidyUp also runs on success, after every attribute has been derived.
            TidyUp();
            return true;
        }

        public void TidyUp()
        {
            // Clears all four slots, not only the channels loaded, so it works whatever channel
            // count the last call used.
            for (int i = 0; i < nMAX_CHANNELS; i++)
            {
                m_Edges[i].SetTiffToNull();
            }
        }

        public void ClearSomeMemory()
        {
            for (int i = 0; i < nMAX_CHANNELS; i++)
            {
                m_Bands.ClearBands();
            }
        }


        public bool LoadImage(int nChannel, CTiff TiffPath, CRect image_rect)
        {
            CTiff pTiff = TiffPath;
            // The padded crop is stored for the channel, while m_ImageRect gets the normalized,
            // unpadded rectangle, so the conversions use the image origin and add the border
            // separately. This method returns true on every path.
            m_TiffReductionFactor = pTiff.GetMemoryReductionFactor();
            (var pBorderedImage, var the_image_rect) = CTiffCropper.paddedImage(TiffPath,image_rect);
            Port.compareToReference("tiffprep-afterbordering", pBorderedImage.pixels, int.Parse);

            m_pTiffs[nChannel] = pBorderedImage;
            m_ImageRect = the_image_rect;
            return true;
        }


        
	    public void InitialiseOutputs()
	    {
            m_AOI = CRect.r(0,0,0,0);
            m_lane_width=0.0F; m_percent_width=0; m_no_of_lanes=0; m_ActualNoOfLanes=0; m_pFirstLane=null;
	    }

	    public void DetermineLaneAttributes()
	    {
            // The spacing from GetModeClusterSpacing, which also sets the lane count, is scaled
            // from reduced to original pixels.
            m_lane_width = m_Bands.GetModeClusterSpacing(out m_no_of_lanes)*(m_TiffReductionFactor);

            // With a spacing of almost zero, the lane width falls back to the AOI width, which is
            // already in original pixels here, at 100%.
            if (Math.Abs(m_lane_width) < 0.01F)
            {
                m_lane_width = m_AOI.Width();
                m_percent_width = 100;
                return;
            }
    		
            // Widest band over lane spacing, rounded, widened by 2 and capped at 100. For example,
            // a spacing of 20 and a widest band of 15 with factor 2 give 40 and 30, so 75, and 77
            // is stored.
            float band_width = m_Bands.GetMaxBandWidth()*(m_TiffReductionFactor);
            m_percent_width = (int)( band_width / m_lane_width * 100.0F +0.5 );
            m_percent_width = Math.Min(m_percent_width+2,100);// add a bit on to be safe
    		
	    }

	    public bool FillLaneMatrix(int no_of_positions, int ReductionFactor, int top_of_lanes, int lane_length, eAutoLaneType LaneType)
	    {
            CPoint tempPoint = CPoint.pt(0,top_of_lanes);

            // Top and length are given in LTP units, so the top includes the border offset; the
            // lane width passed on is divided back into reduced units.
            if (!m_LaneCentresMatrix.Initialise(m_no_of_lanes, no_of_positions,OTPtoLTP(tempPoint).y,lane_length/m_TiffReductionFactor))
            {
                return false;
            }

    		bool ok = m_LaneCentresMatrix.FillMatrixFromBandClusters(m_Bands, m_lane_width/m_TiffReductionFactor, LaneType);

            // convert to OTP
    		if (ok)
    		{
    			// Centres are converted from LTP to original pixels and divided by the caller's
    			// ReductionFactor. Heights are converted only in the lane 0 pass, so they are not
    			// converted twice, and the int cast drops fractional centres.
    			for (int i = 0; i < m_no_of_lanes; i++)
    			{
    				for (int j = 0; j < no_of_positions; j++)
    				{
                        int height;
                        if (i == 0) height = m_LaneCentresMatrix.GetHeightPosition(j);
                        else height = 0;
                        float temp =  m_LaneCentresMatrix[i,j];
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


        public bool UpdateMatrix(Lane pFirstLane, int NoOfLanes, int no_of_positions)
        {
            if (!m_LaneCentresMatrix.Initialise(NoOfLanes, no_of_positions,pFirstLane.GetTopLeftHandlePos()!.y,pFirstLane.GetLaneHeight()))
                return false;
            return m_LaneCentresMatrix.FillMatrixFromLanes(pFirstLane);
        }


        public bool AreBandsPeaks()
        {
            // Returns false only when the band type is LIGHTER; every other band type counts as
            // peaks.
            if (m_Bands.GetBandType() == eRegionContent.LIGHTER)
                return false; // this is because the analysis is more generic. Found by experimentation
            return true;
        }


        public int GetBottomOfGel()
        {
            // Works in LTP units: the image rect is converted, shrunk by 1% (at least 1) on each
            // axis, then scanned upward from one step above its bottom while y stays at least one
            // step below the band AOI bottom.
            CRect gelRect = new CRect();

            // convert to LTP
            gelRect.TopLeft = OTPtoLTP(m_ImageRect.TopLeft);
            gelRect.BottomRight = OTPtoLTP(m_ImageRect.BottomRight);

            // tighten it up to remove some bands to get a better estimate
            int step_size = Math.Max(1,(int)(gelRect.Width()*0.01)); // originally 1.5%
            int step_sizeY = Math.Max(1,(int)(gelRect.Height()*0.01)); // originally 1.5%
            gelRect.DeflateRect(step_size, step_sizeY);

            // step up from the bottom in steps of 1% of the height, until the bottom of the band AOI
            int step = Math.Max(1,(int)(gelRect.Height()*0.01));
            int y = gelRect.bottom - step;

            // the new AOI has this as the bottom
            int newAOI_bottom = m_Bands.GetAOI().bottom + step;

            // Only channel 0's linked edges are examined. Index 0 means no edge at a pixel, and
            // the flags record which non-zero edge indices were seen in the current window.
            int no_of_linked_edges = m_LinkedEdges[0].GetNoOfLinkedEdges();
            CArray<bool> bLinksOnLine = new CArray<bool>();
            bLinksOnLine.SetSize(no_of_linked_edges);
            while (y >= newAOI_bottom)
            {
                int no_of_pixels = 0;
                int no_of_diff_edges = 0;
                for (int i = 0; i < no_of_linked_edges; i++)
                    bLinksOnLine[i] = false;
                for (int j = -step; j <= step; j++)
                    for (int x = gelRect.left; x <= gelRect.right; x++)
                    {
                        int index = m_LinkedEdges[0].GetIndex(CPoint.pt(x, y+j));
                        if (index != 0)
                        {
                            no_of_pixels++;
                            if (bLinksOnLine[index] == false)
                            {
                                no_of_diff_edges++;
                                bLinksOnLine[index] = true;
                            }
                        }
                    }
                // A window with more edge pixels than half the width, coming from fewer than 5
                // distinct edges, sets the bottom one step above y. If no window qualifies, the
                // shrunk rect's bottom is returned.
                if (no_of_pixels > (gelRect.Width() / 2) && no_of_diff_edges < 5)
                {
                    gelRect.bottom = y-step;
                    break;
                }
                y -= step;
            }
            // Converted back from LTP to original pixels; only the bottom is returned.
            gelRect.TopLeft = LTPtoOTP(gelRect.TopLeft);
            gelRect.BottomRight = LTPtoOTP(gelRect.BottomRight);
            return gelRect.bottom;
        }

        public int GetTopOfGel()
        {
            // Mirror of GetBottomOfGel: it scans downward from one step below the shrunk top while
            // y stays at least one step above the band AOI top, and a qualifying window sets the
            // top one step below y.
            CRect gelRect = new CRect();

            // convert to LTP
            gelRect.TopLeft = OTPtoLTP(m_ImageRect.TopLeft);
            gelRect.BottomRight = OTPtoLTP(m_ImageRect.BottomRight);

            // tighten it up to remove some bands to get a better estimate
            int step_size = Math.Max(1,(int)(gelRect.Width()*0.01)); // originally 1.5%
            int step_sizeY = Math.Max(1,(int)(gelRect.Height()*0.01)); // originally 1.5%
            gelRect.DeflateRect(step_size, step_sizeY);

            // step down from the top in steps of 1% of the height, until the top of the band AOI
            int step = Math.Max(1,(int)(gelRect.Height()*0.01));
            int y = gelRect.top + step;

            // the new AOI has this as the top
            int newAOI_top = m_Bands.GetAOI().top - step;
            
            int no_of_linked_edges = m_LinkedEdges[0].GetNoOfLinkedEdges();
            bool[] bLinksOnLine = new bool[no_of_linked_edges];
            while (y <= newAOI_top)
            {
                int no_of_pixels = 0;
                int no_of_diff_edges = 0;
                for (int i = 0; i < no_of_linked_edges; i++)
                    bLinksOnLine[i] = false;
                for (int j = -step; j <= step; j++)
                    for (int x = gelRect.left; x <= gelRect.right; x++)
                    {
                        int index = m_LinkedEdges[0].GetIndex(CPoint.pt(x, y+j));
                        if (index != 0)
                        {
                            no_of_pixels++;
                            if (bLinksOnLine[index] == false)
                            {
                                no_of_diff_edges++;
                                bLinksOnLine[index] = true;
                            }
                        }
                    }
                if (no_of_pixels > (gelRect.Width() / 2) && no_of_diff_edges < 5)
                {
                    gelRect.top = y+step;
                    break;
                }
                y += step;
            }
            gelRect.TopLeft = LTPtoOTP(gelRect.TopLeft);
            gelRect.BottomRight = LTPtoOTP(gelRect.BottomRight);
            return gelRect.top;
        }


        public CPoint OTPtoLTP(CPoint point)
        {
            // Goes through BLTP: subtract the image origin, divide by the factor, then add
            // BORDERWIDTH. With left 100 and factor 2, x 150 gives 25 and then 46, and LTPtoOTP
            // maps 46 back to 150. Odd offsets are truncated by the integer division.
            return BLTPtoLTP(OTPtoBLTP(point));
        }

        public CPoint OTPtoBLTP(CPoint point)
        { // convert OTP to BLTP
            point.x -= m_ImageRect.left;
            point.y -= m_ImageRect.top;
            point.x /= m_TiffReductionFactor;
            point.y /= m_TiffReductionFactor;
            return point;
        }

        public CPoint LTPtoOTP(CPoint point)
        {
            return BLTPtoOTP(LTPtoBLTP(point));
        }

        public CPoint LTPtoBLTP(CPoint point)
        { // convert LTP to BLTP
            point.x -= BORDERWIDTH;
            point.y -= BORDERWIDTH;
            return point;
        }

        public CPoint BLTPtoOTP(CPoint point)
        { // convert BLTP to OTP
            point.x *= m_TiffReductionFactor;
            point.y *= m_TiffReductionFactor;
            point.x += m_ImageRect.left;
            point.y += m_ImageRect.top;
            return point;
        }

        public CPoint BLTPtoLTP(CPoint point)
        { // convert BLTP to LTP
            point.x += BORDERWIDTH;
            point.y += BORDERWIDTH;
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


    }

}
