/*
 * Stores and refines lane positions, as a grid of x coordinates with one row per lane and one
 * column per sampling height, for a lane-detection pipeline. CLaneCentresMatrix.Initialise sets
 * the grid size and the sampling heights; one of the three Fill methods then loads the x positions
 * and a curve-fit code per lane. These come from band clusters, a gap detector or a linked list of
 * Lane objects. The filled grid can then be scored for spacing regularity, nudged apart where
 * lanes crowd, refitted to smooth curves, rounded into an IntegerMatrix or flattened to vertical
 * lines. CLaneCtr and CLaneGap are CSpline variants built from drawing handles or from a straight
 * vertical run of points.
 */
using System;

namespace CALTADEX.Port.D
{
    internal class CFloatMatrix
    {
        /// <summary>
        /// Row-major storage: element (row, col) lives at row * ncols_ + col, so a 3x4 matrix puts
        /// (2, 1) at index 9.
        /// </summary>
        protected float[] data_;
        protected int nrows_, ncols_;

        /// <summary>
        /// Leaves the matrix with no storage; a subclass must allocate data_ and set the dimensions
        /// before the indexer is used.
        /// </summary>
        public CFloatMatrix()
        {
            data_ = null;
            nrows_ = ncols_ = 0;
        }

        public CFloatMatrix(int nrows, int ncols)
        {
            data_ = new float[nrows * ncols];
            nrows_ = nrows;
            ncols_ = ncols;

        }

        /// <summary>
        /// Only the upper bounds are compared: a read with row or col at or past the dimensions
        /// returns element 0, and a write to such a position is silently dropped.
        /// </summary>
        public float this[int row, int col]
        {
            get
            {
                if (row >= nrows_ || col >= ncols_)
                {
                    return data_[0];
                }

                return data_[row * ncols_ + col];
            }

            set
            {

                if (row >= nrows_ || col >= ncols_)
                {
                    return;
                }

                data_[row * ncols_ + col] = value;
            }

        }
    }

    internal class IntegerMatrix
    {
        private int[] data_;
        private int nrows_, ncols_;
        /// <summary>
        /// Flat access with no bound mapping; because storage is row-major, index row * ncols_ +
        /// col reaches the same cell as the two-argument indexer.
        /// </summary>
        public int this[int index]
        {
            get
            {
                return data_[index];
            }

            set
            {
                data_[index] = value;
            }

        }
        /// <summary>
        /// Same out-of-range behaviour as CFloatMatrix: upper-bound misses read element 0 and
        /// ignore writes.
        /// </summary>
        public int this[int row, int col]
        {
            get
            {
                if (row >= nrows_ || col >= ncols_)
                {
                    return data_[0];
                }

                return data_[row * ncols_ + col];
            }

            set
            {

                if (row >= nrows_ || col >= ncols_)
                {
                    return;
                }

                data_[row * ncols_ + col] = value;
            }

        }

        public IntegerMatrix(int nrows, int ncols)
        {
            nrows_ = nrows;
            ncols_ = ncols;
            data_ = new int[nrows * ncols];
        }
    }


    /// <summary>
    /// Rows are lanes and columns are sampling heights; m_Heights gives the image y of each column,
    /// and m_CurveFits holds one fit-type code per lane.
    /// </summary>
    internal class CLaneCentresMatrix : CFloatMatrix
    {
        protected int[] m_Heights;
        protected ushort[] m_CurveFits;

        public CLaneCentresMatrix()
        {
            m_Heights = null;
            m_CurveFits = null;
        }


        // Initialise() must be called before any other member function
        public bool Initialise(int NoOfLanes, int NoOfHeightPositions, int TopOfLanes, int LaneLength)
        {
            //sanity checks.
            if (NoOfLanes < 1 || NoOfHeightPositions < 2 || LaneLength < (NoOfHeightPositions * 2))
            {
                return false;
            }

            data_ = new float[NoOfLanes * NoOfHeightPositions];
            if (data_ == null)
            {
                return false;
            }

            nrows_ = NoOfLanes;
            ncols_ = NoOfHeightPositions;
            m_Heights = new int[ncols_];
            // The first and last heights are the top and bottom of the lanes. Interior heights
            // start half a step below the top and are spaced one step apart. Example: 5 positions,
            // top 10 and length 120 give a step of 120/3 = 40 and heights 10, 30, 70, 110, 130.
            // With only 2 positions the loop does not run.
            m_Heights[0] = TopOfLanes;
            m_Heights[ncols_ - 1] = m_Heights[0] + LaneLength;

            int Remainder = ncols_ - 2;
            int delta_height = Remainder > 0 ? LaneLength / Remainder : 0;
            int extra_height = m_Heights[0] + (delta_height / 2);
            for (int i = 1; i <= Remainder; i++)
            {
                m_Heights[i] = extra_height + delta_height * (i - 1);
            }

            return true;
        }


        // Fills the matrix using the cluster info to fit lanes.
        public bool FillMatrixFromBandClusters(CBands Bands, float lane_width, eAutoLaneType LaneType)
        {
            //sanity checks.
            if (m_Heights == null || data_ == null ||
                ncols_ < 1 || nrows_ < 1)
            {
                return false;
            }

            CTypedPtrList<CVerticalCluster> pAllClusters = Bands.GetClusters();
            if (pAllClusters == null)
            {
                return false;
            }

            int NoOfClusters = pAllClusters.GetCount();
            // A single cluster is accepted only when there is a single lane, because the first and
            // last clusters are pinned to different rows.
            if (NoOfClusters < 1 || (NoOfClusters < 2 && nrows_ > 1))
            {
                return false;
            }

            int[] lane_number = new int[NoOfClusters];
            lane_number[0] = 0;
            lane_number[NoOfClusters - 1] = nrows_ - 1;

            // Need to allocate the lanes to the correct clusters.
            float WidthMeasure, LastWidthMeasure = 0.0f;
            int i = 1, j = 0, LaneSum = 0;
            int MiddleHeight;
            // With an even number of heights the middle height is the average of the two central
            // ones; with 5 heights it is simply m_Heights[2].
            if (ncols_ % 2 == 0)
            {
                MiddleHeight = (m_Heights[ncols_ / 2] + m_Heights[(ncols_ / 2) - 1]) / 2;
            }
            else
            {
                MiddleHeight = m_Heights[ncols_ / 2];
            }

            CVerticalCluster pCluster;
            POSITION<CVerticalCluster> pos = pAllClusters.GetHeadPosition();
            if (pos != null)
            {
                pCluster = pAllClusters.GetNext(ref pos);
                LastWidthMeasure = Bands.GetXPosition(pCluster, MiddleHeight);
            }

            int LaneIndex;
            bool ClustersOutOfRange = false;
            // Forward pass: the x jump from the previous cluster, divided by lane_width and
            // rounded half up, counts how many lanes were skipped, and that count accumulates into
            // LaneSum. Example: lane_width 20 and a jump of 41 give (int)(2.05 + 0.5) = 2 lanes.
            while (pos != null && i < (NoOfClusters - 1))
            {
                pCluster = pAllClusters.GetNext(ref pos);
                WidthMeasure = Bands.GetXPosition(pCluster, MiddleHeight);
                // Number of lanes implied by the jump
                float DeltaWidth = WidthMeasure - LastWidthMeasure;
                LastWidthMeasure = WidthMeasure;
                int NoOfLanes = (int)(DeltaWidth / lane_width + 0.5);
                LaneSum += NoOfLanes;
                // LaneIndex is the number of lane rows still free after this one, and Temp is the
                // number of interior clusters still to place. When the free rows run short, the
                // remaining clusters could not each get a distinct lane before the last one.
                LaneIndex = (nrows_ - LaneSum - 1);
                int Temp = (NoOfClusters - i - 1);
                if (LaneIndex < Temp)
                {
                    // We have run out of range!
                    ClustersOutOfRange = true;
                    break;
                }

                lane_number[i] = LaneSum;
                i++;
            }
            // Backward pass: starting from the last cluster at lane nrows_-1, step leftwards over
            // the clusters not yet placed, down to the one that failed. Each lane count is
            // subtracted, and the result is clamped so it never drops below the lane of the last
            // cluster placed by the forward pass.
            if (ClustersOutOfRange)
            {
                // Re-do the whole thing backwards.
                pos = pAllClusters.GetTailPosition();
                LaneSum = nrows_ - 1;
                pCluster = pAllClusters.GetPrev(ref pos);
                LastWidthMeasure = Bands.GetXPosition(pCluster, MiddleHeight);
                for (int Left = (NoOfClusters - 2); Left >= i; Left--)
                {
                    pCluster = pAllClusters.GetPrev(ref pos);
                    WidthMeasure = Bands.GetXPosition(pCluster, MiddleHeight);
                    // Number of lanes implied by the jump
                    float DeltaWidth = LastWidthMeasure - WidthMeasure;
                    LastWidthMeasure = WidthMeasure;
                    int NoOfLanes = (int)(DeltaWidth / lane_width + 0.5);
                    LaneSum -= NoOfLanes;
                    LaneSum = Math.Max(lane_number[i - 1], LaneSum);
                    lane_number[Left] = LaneSum;
                } //# for (int Left=(NoOfClusters-2); Left >= i; Left--)
            } //# if (ClustersOutOfRange)

            // At this stage all of lane_number[] should be correct.
            // Fit a curve to each cluster edge. Save the correct curve type.
            m_CurveFits = new ushort[nrows_];
            i = 0;
            pos = pAllClusters.GetHeadPosition();
            while (pos != null)
            {
                pCluster = pAllClusters.GetNext(ref pos);
                ushort CurveFitType;
                pCluster.FitBestCurve(out CurveFitType, LaneType);
                m_CurveFits[lane_number[i]] = CurveFitType;
                i++;
            }

            // So now lane_number[] holds the lane indices into the lane matrix
            // for the various clusters and m_CurveFits[] contains the fit type
            // for each lane. Now we can finally do the matrix fill!
            int[] FilledLanes = new int[nrows_];
            for (i = 0; i < nrows_; i++)
            {
                FilledLanes[i] = 0;
            }

            for (j = 0; j < NoOfClusters; j++)
            {
                // get the cluster
                pCluster = pAllClusters.GetAt(pAllClusters.FindIndex(j));
                LaneIndex = lane_number[j];
                FilledLanes[LaneIndex] = 1;
                for (int h = 0; h < ncols_; h++)
                {
                    // Ask the cluster to give us the correct band width
                    float x = Bands.GetXPosition(pCluster, m_Heights[h]);

                    // And save it in the correct position in the matrix
                    this[LaneIndex, h] = x;
                }

                // jump to next cluster
            }

            // Finally we need to fill any empty lanes in the matrix.
            for (i = 0; i < nrows_; i++)
            {
                if (FilledLanes[i] == 0)
                {
                    int PrevLane = i - 1;
                    for (; FilledLanes[PrevLane] == 0; PrevLane--) ;
                    int NextLane = i + 1;
                    for (; FilledLanes[NextLane] == 0; NextLane++) ;
                    // Interpolate the lanes positions
                    float fracy = (i - PrevLane) / (float)(NextLane - PrevLane);
                    for (int h = 0; h < ncols_; h++)
                    {
                        float delta_width = (this[NextLane, h] - this[PrevLane, h]);
                        this[i, h] = delta_width * fracy + this[PrevLane, h];
                    }

                    // An interpolated lane keeps fit type 2 only when both neighbours use it;
                    // otherwise it gets 3, which WhichLanesAreStraight reports as straight.
                    if (m_CurveFits[NextLane] == 2 && m_CurveFits[PrevLane] == 2)
                    {
                        m_CurveFits[i] = 2;
                    }
                    else
                    {
                        m_CurveFits[i] = 3;
                    }
                }
            }

            return true;
        }

        // Fills the matrix using the Gap detector info to fit lanes.
        public bool FillMatrixFromGapDetector(CLaneGapDetector GapDetector)
        {
            //sanity checks.
            if (m_Heights == null || data_ == null ||
            ncols_ < 1 || nrows_ < 1)
            {
                return false;
            }
            float width;

            m_CurveFits = new ushort[nrows_];
            for (int ctr = 0; ctr < nrows_; ctr++)
            {
                for (int height = 0; height < ncols_; height++)
                {
                    width = GapDetector.GetLaneXPosition(ctr, m_Heights[height]);
                    this[ctr, height] = width;
                }

                m_CurveFits[ctr] = (ushort)GapDetector.GetFitType(ctr);
            }

            return true;
        }

        /// <summary>
        /// Lanes are read in list order into rows 0, 1, 2 and so on; lanes beyond nrows_ are
        /// ignored. If the list is shorter than nrows_, the remaining rows keep their old x values
        /// and their fit code stays 0.
        /// </summary>
        public bool FillMatrixFromLanes(Lane pFirstLane)
        {
            // Sanity checks.
            if (m_Heights == null || data_ == null ||
                ncols_ < 1 || nrows_ < 1)
            {
                return false;
            }

            m_CurveFits = new ushort[nrows_];

            int ctr = 0;
            for (Lane pLane = pFirstLane;
                 pLane != null && ctr < nrows_;
                 pLane = pLane.GetNext(), ctr++)
            {
                for (int h = 0; h < ncols_; h++)
                {
                    // Lane coordinates are asked for relative to the top sampling height, so
                    // m_Heights[0] maps to 0 along the lane.
                    float x = pLane.GetPixelCoord(m_Heights[h] - m_Heights[0]).x;
                    this[ctr, h] = x;
                }

                // Every lane taken from a Lane list is given fit type 2.
                m_CurveFits[ctr] = 2;
            }

            return true;
        }

        /// <summary>
        /// RegularityMeasures must hold at least nrows_ entries. Per lane, it receives the fraction
        /// of lane pairings that sit a whole number of typical spacings apart, averaged over every
        /// height. Example: lanes at x 0, 50 and 100 with a typical spacing of 50 match on all
        /// three pairs, so each lane scores 2 per height and ends at 2*ncols_ / (2*ncols_) = 1.0.
        /// </summary>
        public void GetLanesRegularity(float[] RegularityMeasures)
        {
            if (RegularityMeasures == null || nrows_ <= 0 || ncols_ <= 0)
            {
                return;
            }

            // The counts below are plain increments, so the measures are reset through
            // Alloc.memset before any height is examined.
            Alloc.memset(RegularityMeasures, 0, nrows_);

            const int GOOD_INTERVAL = 0, BAD_INTERVAL = 1;

            IntegerMatrix pIntervalInfo = new IntegerMatrix(nrows_, nrows_);
            int[] Links = new int[nrows_];
            for (int height = 0; height < ncols_; height++)
            {
                float MinLaneSpacing;
                // A height with no typical spacing (fewer than two lanes) adds nothing but still
                // counts in the final scaling.
                if (!GetTypicalSpacing(height, out MinLaneSpacing))
                {
                    continue;
                }

                // Links[start] records the farthest lane already matched from start at this
                // height, so it is reset for every height.
                Alloc.memset(Links, 0, nrows_);
                for (int level = 1; level < nrows_; level++)
                {
                    float Tolerance;
                    // Allowed error grows with the number of spacings spanned, since small per-gap
                    // errors add up over longer spans: a fifth of a spacing up to 5 gaps, a third
                    // up to 10, and half beyond that.
                    if (level <= 5)
                    {
                        Tolerance = MinLaneSpacing / 5;
                    }
                    else if (level <= 10)
                    {
                        Tolerance = MinLaneSpacing / 3;
                    }
                    else
                    {
                        Tolerance = MinLaneSpacing / 2;
                    }

                    int start = 0;
                    int end = level;
                    // Each level compares every pair of lanes that are exactly level rows apart.
                    // Levels run in increasing order, so any shorter interval that is looked up
                    // below was already decided at this height.
                    while (end < nrows_)
                    {
                        int find = Links[start];
                        if (find == 0)
                        {
                            // Check to see if a link exists
                            float ExpSpacing = MinLaneSpacing * level;
                            float ActSpacing = this[end, height] - this[start, height];
                            if (Math.Abs(ExpSpacing - (float)ActSpacing) < Tolerance)
                            {
                                pIntervalInfo[start, end] = GOOD_INTERVAL;
                                Links[start] = end;
                                RegularityMeasures[start]++;
                                RegularityMeasures[end]++;
                            }
                            else
                            {
                                pIntervalInfo[start, end] = BAD_INTERVAL;
                            }
                        }
                        else
                        {
                            // When start already links to an earlier lane find, the pair
                            // start..end is judged by the shorter interval find..end instead of by
                            // a fresh measurement, and that shorter interval was settled at a
                            // lower level.
                            if (pIntervalInfo[find, end] == BAD_INTERVAL)
                            {
                                pIntervalInfo[start, end] = BAD_INTERVAL;
                            }
                            else
                            {
                                pIntervalInfo[start, end] = GOOD_INTERVAL;
                                Links[start] = end;
                                RegularityMeasures[start]++;
                                RegularityMeasures[end]++;
                            }
                        }

                        start++;
                        end++;
                    }
                }
            }

            if (nrows_ > 1)
            {
                // Each lane can pair with at most nrows_-1 others at each of ncols_ heights, so
                // dividing by that product bounds every measure to 0..1.
                int ScalingFactor = (nrows_ - 1) * ncols_;
                for (int i = 0; i < nrows_; i++)
                {
                    RegularityMeasures[i] = RegularityMeasures[i] / ScalingFactor;
                }
            }
        }

        private enum CINTERVAL
        {
            GOOD_INTERVAL,
            BAD_INTERVAL
        }


        /// <summary>
        /// Each centre is rounded half up to an integer and clamped to 1..RightEdge-1; 12.6 becomes
        /// 13 and 0.2 becomes 1. pIntCentres needs at least nrows_ x ncols_ cells, because writes
        /// outside it are dropped.
        /// </summary>
        public void GetIntLaneCentres(IntegerMatrix pIntCentres, int RightEdge)
        {

            for (int i = 0; i < nrows_; i++)
            {
                for (int j = 0; j < ncols_; j++)
                {
                    int CentreOffset = (int)(this[i, j] + 0.5);
                    CentreOffset = Math.Max(CentreOffset, 1);
                    CentreOffset = Math.Min(CentreOffset, RightEdge - 1);
                    pIntCentres[i, j] = CentreOffset;
                }
            }

        }

        /// <summary>
        /// For each height, lanes are visited in the order given by pLaneOrder, which is read from
        /// column i-1 clamped to 0..ncols_-3 (with 5 heights, columns 0,0,1,2,2). A lane is moved
        /// when it sits less than actual_lane_width right of its left neighbour or less than that
        /// width left of its right neighbour. Returns true if any lane moved.
        /// </summary>
        public bool AdjustForOverlaps(IntegerMatrix pLaneOrder, int actual_lane_width)
        {
            bool OrderChanged = false;
            for (int i = 0; i < ncols_; i++)
            {
                // Which is the lowest neighbor we can trust?
                int sneaky = i - 1;
                sneaky = Math.Max(0, sneaky);
                sneaky = Math.Min(ncols_ - 3, sneaky);
                for (int j = 0; j < nrows_; j++)
                {
                    int Centre = pLaneOrder[j, sneaky];
                    float max_offset = (float)this[Centre, i];
                    float LeftLane, RightLane;
                    // Now check that this centre stays put
                    float FullLane = actual_lane_width;
                    float RightX = max_offset, LeftX = max_offset;
                    // RightX is the lowest allowed x (left neighbour plus one lane width); for
                    // lane 0 it stays at the lane's own x, so that bound never triggers.
                    if (Centre > 0)
                    {
                        LeftX = (float)this[Centre - 1, i];
                        RightX = LeftX + FullLane;
                    }

                    // RightLane is the highest allowed x (right neighbour minus one lane width);
                    // for the last lane it stays at the lane's own x.
                    if (Centre < nrows_ - 1)
                    {
                        LeftLane = (float)this[Centre + 1, i];
                        RightLane = LeftLane - FullLane;
                    }
                    else
                    {
                        RightLane = LeftLane = max_offset;
                    }

                    if ((max_offset > RightLane) || (max_offset < RightX))
                    {
                        float new_offset;
                        // Edge lanes are pushed to their single bound, while inner lanes move to
                        // the midpoint of their neighbours. Example: width 20, neighbours at 100
                        // and 150, centre at 115 is below 120, so it moves to 125.
                        if (Centre == 0)
                        {
                            new_offset = RightLane;
                        }
                        else if (Centre == nrows_ - 1)
                        {
                            new_offset = RightX;
                        }
                        else
                        {
                            new_offset = (LeftX + LeftLane) / (float)2.0;
                        }

                        this[Centre, i] = new_offset;

                        OrderChanged = true;
                    }
                }
            }

            return OrderChanged;
        }

        /// <summary>
        /// Needs m_CurveFits from one of the Fill methods. Each lane's samples are fitted as x
        /// against height using that lane's fit type, and when the fit is valid the row is
        /// overwritten with the fitted x at the same heights. TotalHeight+1 sets the size of the
        /// fit output buffer. pConstParams, when given, needs nrows_ entries.
        /// </summary>
        public void RefitCurves(int TotalHeight, double[] pConstParams = null)
        {
            CVCurveFit[] VerticalFit = Alloc.array<CVCurveFit>(nrows_);
            double Residual;
            int BestFitHeights = TotalHeight + 1;
            double[] BestFitOutput = new double[BestFitHeights];
            double[] OptimalParams = new double[3];

            for (int i = 0; i < nrows_; i++)
            {
                for (int j = 0; j < ncols_; j++)
                {
                    VerticalFit[i].AddSamplePair(m_Heights[j], this[i, j], null, false, true);
                }

                VerticalFit[i].FitN(m_CurveFits[i], out Residual, BestFitOutput, BestFitHeights);

                // Evaluate new positions at old sample points.
                if (VerticalFit[i].IsFitValid())
                {
                    for (int j = 0; j < ncols_; j++)
                    {
                        double xoffset;
                        VerticalFit[i].GetOutputPrediction(m_Heights[j], out xoffset, false);
                        this[i, j] = (float)xoffset;
                    }
                }

                if (pConstParams != null)
                {
                    VerticalFit[i].GetOptimalParameters(OptimalParams, 3);

                    // Use correct parameter.
                    if (m_CurveFits[i] == 2)
                    {
                        pConstParams[i] = OptimalParams[2];
                    }
                    else
                    {
                        pConstParams[i] = OptimalParams[1];
                    }
                }
            }
        }

        // Function to change the defining height positions (adaptive sampling)
        public void SetHeightPosition(int index, int new_height)
        {
            if (index < 0 || index >= ncols_)
            {
                return;
            }

            m_Heights[index] = new_height;
        }

        /// <summary>
        /// Out-of-range indices are clamped, so -1 returns the top height and a large index returns
        /// the bottom one.
        /// </summary>
        public int GetHeightPosition(int index)
        {
            index = Math.Max(index, 0);
            index = Math.Min(index, ncols_ - 1);
            return m_Heights[index];
        }

        // Returns the most likely lane spacing at the specified sampling height.
        public bool GetTypicalSpacing(int height_index, out float pTypicalSpacing)
        {
            //lane spacings, unsigned
            float LaneSpacing;
            pTypicalSpacing = 0;

            if (height_index < 0 || height_index >= ncols_)
            {
                return false;
            }

            int NoOfSpacings = nrows_ - 1;
            if (NoOfSpacings < 1)
                return false;
            float SumSpacings = 0;
            float SpacingUpperBound = 0;
            float[] Spacings = new float[NoOfSpacings];

            // Make a crude guess of the most common spacing:
            for (int i = 1; i < nrows_; i++)
            {
                LaneSpacing = (float)Math.Abs(this[i, height_index] - this[i - 1, height_index]);
                Spacings[i - 1] = LaneSpacing;
                SpacingUpperBound = Math.Max(SpacingUpperBound, LaneSpacing);
                SumSpacings += LaneSpacing;
            }

            // Bin width is a tenth of the mean gap rounded half up, never less than 1. Example:
            // gaps 50, 52, 49 and 100 have a mean of 62.75, giving a width of 6 and (int)(100/6)+1
            // = 17 bins.
            int NoOfBinItems = Math.Max(1, (int)((SumSpacings / NoOfSpacings) / 10.0f + 0.5));
            int NoOfBins = ((int)(SpacingUpperBound / NoOfBinItems)) + 1;
            int SideLength = NoOfBinItems * NoOfBins;
            // NoOfBins/SideLength reduces to 1/NoOfBinItems, so a gap's bin is floor(gap / width);
            // the largest gap lands in the last bin.
            float ExpansionFactor = NoOfBins / (float)SideLength;

            int[] bins = new int[NoOfBins];
            float[] bin_sums = new float[NoOfBins];
            for (int i = 0; i < NoOfBins; i++)
            {
                bins[i] = 0;
                bin_sums[i] = 0;
            }

            for (int i = 0; i < NoOfSpacings; i++)
            {
                LaneSpacing = Spacings[i];
                int offset = (int)(LaneSpacing * ExpansionFactor);
                bins[offset]++;
                bin_sums[offset] += LaneSpacing;
            }

            int highest_bin = 0;
            int highest_bin_index = 0;
            // The first bin with the highest count wins ties. In the example, 50, 52 and 49 all
            // fall in bin 8, so the typical spacing is 151/3, about 50.33, and the outlier 100 is
            // ignored.
            for (int i = 0; i < NoOfBins; i++)
            {
                if (bins[i] > highest_bin)
                {
                    highest_bin = bins[i];
                    highest_bin_index = i;
                }
            }
            // Note: Cannot have zero spacings in lanes, always have 2 neighbours.
            pTypicalSpacing = bin_sums[highest_bin_index] / highest_bin;
            return true;
        }


        /// <summary>
        /// Replaces every lane with a vertical line at the average of its top and bottom x; a lane
        /// at 100 and 120 becomes 110 at every height.
        /// </summary>
        public void MakeLanesVertical()
        {
            if (data_ == null || ncols_ < 1 || nrows_ < 1)
            {
                return; // array not allocated here - error
            }

            for (int i = 0; i < nrows_; i++)
            {
                float LaneWidth = (this[i, 0] + this[i, ncols_ - 1]) / 2;
                for (int j = 0; j < ncols_; j++)
                {
                    this[i, j] = LaneWidth;
                }
            }
        }


        /// <summary>
        /// The output list is emptied first, then gets exactly one entry per lane, true for fit
        /// type 3. Without fit info it is left empty.
        /// </summary>
        public void WhichLanesAreStraight(CArray<bool> bStraightLanes)
        {
            bStraightLanes.RemoveAll();

            if (m_CurveFits == null)
            {
                return; // No curve fit info
            }

            for (int ctr = 0; ctr < nrows_; ctr++)
            {
                if (3 == m_CurveFits[ctr])
                {
                    bStraightLanes.Add(true);
                }
                else
                {
                    bStraightLanes.Add(false);
                }
            }
        }
    }

    internal class CLaneCtr : CSpline
    {
        protected int m_Width;
        public CLaneCtr()
        {
            m_Width = 0;
        }

        public CLaneCtr(CList<CDrawingHandle> pHandles, int width = 0)
        : this(pHandles, width, BIG_RECT) { }

        /// <summary>
        /// The width is floored at 0, and each handle in pHandles is wrapped in a new
        /// CDrawingHandle and appended to m_Handles. The point array is then cleared and
        /// CalculatePoints is called after the handles are in place.
        /// </summary>
        public CLaneCtr(CList<CDrawingHandle> pHandles, int width, CRect boundary)
        {
            m_Boundary = boundary;
            m_Width = Math.Max(width, 0);

            for (POSITION<CDrawingHandle> pos = pHandles.GetHeadPosition(); pos != null;)
            {
                CDrawingHandle Handle = new CDrawingHandle(pHandles.GetNext(ref pos));
                m_Handles.AddTail(Handle);
            }

            m_Points = null;
            CalculatePoints();
        }
    }

    internal class CLaneGap : CSpline
    {
        protected int m_Confidence;
        protected double m_Value;
        protected ushort m_CurveFitType;
        public int GetConfidence()
        {
            return m_Confidence;
        }

        public void SetValue(double new_value)
        {
            m_Value = new_value;
        }

        public double GetValue()
        {
            return m_Value;
        }

        public CList<CDrawingHandle> GetHandles()
        {
            return m_Handles;
        }

        public void SetCurveFit(ushort FitType)
        {
            m_CurveFitType = FitType;
        }

        public ushort GetCurveFit()
        {
            return m_CurveFitType;
        }

        public CLaneGap()
        {
            m_Confidence = 0;
            m_Value = 0.0;
            m_CurveFitType = 0;
        }

        public CLaneGap(CPoint start_position, int length)
        : this(start_position, length, BIG_RECT) { }

        /// <summary>
        /// The start point is clamped into the boundary, and the length is cut so the run stops one
        /// row above the boundary bottom. Example: bottom 200, start y 180 and length 50 give 20
        /// points at y 180..199. The points form one vertical column at the start x, with handles
        /// only at the two ends and a starting confidence of 50.
        /// </summary>
        public CLaneGap(CPoint start_position, int length, CRect boundary, double value = 0.0)
        {
            m_Boundary = boundary;
            m_CurveFitType = 0;
            start_position.x = Math.Max(start_position.x, m_Boundary.left);
            start_position.x = Math.Min(start_position.x, m_Boundary.right);
            start_position.y = Math.Max(start_position.y, m_Boundary.top);
            start_position.y = Math.Min(start_position.y, m_Boundary.bottom);
            length = Math.Min(length, m_Boundary.bottom - start_position.y);
            if (length > 0)
            {
                m_NoOfPoints = length;
                // Only copy over start position and end position
                m_Points = new CPoint[m_NoOfPoints];
                for (int i = 0; i < m_NoOfPoints; i++)
                {
                    m_Points[i].x = start_position.x;
                    m_Points[i].y = start_position.y + i;
                }

                CDrawingHandle handle = new CDrawingHandle(m_Points[0].x, m_Points[0].y, true, false);
                m_Handles.AddTail(handle);
                handle = new CDrawingHandle(m_Points[m_NoOfPoints - 1].x,
                                            m_Points[m_NoOfPoints - 1].y,
                                            true, false);
                m_Handles.AddTail(handle);
                m_Confidence = 50;
                m_Value = value;
            }
            else
            {
                // A non-positive length gives an empty gap with no points or handles, and the
                // supplied value is discarded in favour of 0.
                m_Points = null;
                m_NoOfPoints = 0;
                m_Confidence = 0;
                m_Value = 0.0;
            }
        }

        /// <summary>
        /// Confidence is clamped to 0..100, so 150 is stored as 100 and -5 as 0.
        /// </summary>
        public void SetConfidence(int new_confidence)
        {
            m_Confidence = new_confidence;
            m_Confidence = Math.Max(0, m_Confidence);
            m_Confidence = Math.Min(100, m_Confidence);
        }
    }
}
