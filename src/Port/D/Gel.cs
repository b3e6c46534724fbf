/*
 * Keeps the lanes of one gel image as a singly linked list headed by m_lane and walked with
 * GetNext, together with stretch boxes that group lanes, horizontal tier splitters and Rf lines,
 * all over one image per channel. Automatic lane finding runs through AutoDetectLanes or
 * AutoDetectLanesAlt. In each, a detector supplies an area and a lane count, a temporary stretch
 * box is built, and BendLanes fits lane centres and appends new lanes. Post-processing then pads
 * missing edge lanes, analyses profiles, removes empty padding lanes, trims lane heights to the
 * detected bands and moves the box to fit. When both detectors are kept, SelectBestLaneDetection
 * merges or chooses between their lanes, renumbers and sorts them, and rebuilds Rf lines. The
 * fields no_of_lanes, cur_lane_number and m_pSelectedLane are shared state that every add or
 * delete updates by hand, and m_pSelectedLane is a hidden argument to DeleteLane and OnAnalyse, so
 * callers set it first.
 */
using System;
using System.Collections.Generic;
using CALTADEX.f;

namespace CALTADEX.Port.D
{
    internal class Gel
    {
        /// <summary>
        /// Yields lanes lazily from m_lane along GetNext. The next link is read only after each
        /// yielded lane is consumed, so relinking or deleting the current lane inside a foreach
        /// changes what comes next.
        /// </summary>
        public IEnumerable<Lane> Lanes
        {
            get
            {
                Lane ln = m_lane;
                while (ln != null)
                {
                    yield return ln;
                    ln = ln.GetNext();
                }
            }
        }

        /// <summary>
        /// Values stored in type_of_gel; Initialize sets the gel to Standard.
        /// </summary>
        public const int Standard = 0;
        public const int MultiChannel = 4;
        /// <summary>
        /// m_pTiff is channel 0 of m_multiChannelTiff. It supplies the image size for detection
        /// rectangles and stretch box bounds, while the full array feeds per-channel profile and
        /// confidence work.
        /// </summary>
        private readonly CTiff m_pTiff;
        private readonly CTiff[] m_multiChannelTiff;
        /// <summary>
        /// Head of the singly linked lane list. Any code that removes, inserts or reverses lanes at
        /// the front must reassign it, as ReverseLaneOrder, SortLanes and the dummy-lane insertion
        /// do.
        /// </summary>
        protected Lane m_lane;//first lane in the list
        /// <summary>
        /// Lane count, kept in step with the list by hand at every add and delete. SortLanes sizes
        /// its arrays from it, so a mismatch with the real list length breaks sorting.
        /// </summary>
        protected int no_of_lanes;
        /// <summary>
        /// The lane that DeleteLane removes and that OnAnalyse(0), or OnAnalyse with a positive
        /// count, starts from. Several methods set it just before such a call and reset it to
        /// m_lane afterwards.
        /// </summary>
        protected Lane m_pSelectedLane;

        /// <summary>
        /// One master lane slot per tier. Initialize sizes it to one entry, and DeleteLane indexes
        /// it for every tier, so it needs tier_splitters.GetSize() + 1 entries.
        /// </summary>
        protected CTypedPtrArray<Lane> m_RFMasterLanes = new CTypedPtrArray<Lane>();
        /// <summary>
        /// Rf lines of all tiers in one list. CTier builds a per-tier view from a tier rectangle,
        /// and UpdateRfLines keeps a first and last line per tier with Rf 0 and 1.
        /// </summary>
        protected CTypedPtrList<CRfLine> m_RFLinesLists = new CTypedPtrList<CRfLine>();

        /// <summary>
        /// Per-channel local molecular weight standards; a null slot makes GetMWUnitType fall back
        /// to its default text.
        /// </summary>
        protected CTypedPtrArray<CLocalStandard> m_pLocalMWStds = new CTypedPtrArray<CLocalStandard>();
        protected CArray<double> m_SelectedMWLines = new CArray<double>();
        protected CArray<int> m_SelectedMWTiers = new CArray<int>();

        protected CArray<float> m_EstimatedLaneWidths = new CArray<float>();

        /// <summary>
        /// Cleared by DeleteLane when the lane it refers to is deleted, so it does not keep a
        /// removed lane.
        /// </summary>
        protected Lane match_pair;

        /// <summary>
        /// Number to give the next new lane. AutoCreateStretchBox passes it as the start number of
        /// a new box, BendLanes resets it to no_of_lanes + 1, and deletes and merges decrement it.
        /// </summary>
        protected int cur_lane_number;
        protected double image_tiff_zoom_factor;
        protected double profile_zoom_factor;

        protected int m_gelIndex;
        protected bool m_bBandNamesEdited;
        protected bool m_bBandPIDEdited;

        protected bool m_bMWUseRf;
        protected bool m_bCalibrateEachChannel;
        protected int m_MWCurveType;
        protected bool m_bUsingArtificialMode;

        protected CSize m_sizeDoc;
        protected int m_nNumberOfChannels;

        protected CRect back_rect;

        protected bool bImageFit;

        /// <summary>
        /// All stretch boxes. Lanes refer back to their box through SetStretchBox, and
        /// SelectBestLaneDetection reorders this list by box start number.
        /// </summary>
        public CList<CStretchBox> stretch_boxes = new CList<CStretchBox>();
        protected RLane current_ref_lane;
        /// <summary>
        /// Box most recently committed by BendLanes or BendLanesAlt. Dummy-lane insertion adds
        /// lanes to it and DeleteEmptyLanes removes lanes from it, so it must be set before those
        /// run.
        /// </summary>
        protected CStretchBox p_current_box;
        /// <summary>
        /// Box under construction by AutoCreateStretchBox. BendLanes reads its corners and lane
        /// count, then appends it to stretch_boxes and clears this field.
        /// </summary>
        protected CStretchBox p_auto_temp_box;
        protected RLane p_synthetic_ref_lane;

        /// <summary>
        /// Y positions splitting the image into tiers; n splitters give n + 1 tiers.
        /// GetTierNoForPoint returns the first splitter index below which a point lies, so the
        /// values are read in ascending order.
        /// </summary>
        protected CArray<int> tier_splitters = new CArray<int>();
        protected CRfLine m_pCurrentRFLines;

        protected int type_of_gel;
        protected int band_diamond_size;

        protected CAutoLaneDetector m_pAutoLaneDetector;
        protected CAltLaneDetector m_pAltLaneDetector;
        /// <summary>
        /// User area of interest. Initialize empties it and SetUserAOI fills it; AutoDetectLanes
        /// intersects its scan area with it, and AutoDetectLanesAlt uses the whole image when it is
        /// empty.
        /// </summary>
        protected CRect m_UserAOI;

        protected eLaneMethod detectionMethod;
        protected eAutoLaneType autoLaneType;
        protected eAutoLaneMethod autoLaneMethod;
        protected int alfLanes;
        protected int alfInitialGap;
        protected int alfInterLaneGap;

        protected int current_splitter;
        protected int m_nSelectedTierForRuler;
        protected bool m_bNormBandDeleted;
        protected Band m_pTempNormBand;
        protected Lane m_pTempNormLane;
        protected CArray<int> m_QuantTypes = new CArray<int>();
        protected CTypedPtrArray<Lane> m_pSelectedQuantLanes = new CTypedPtrArray<Lane>();
        protected CTypedPtrArray<Lane> m_pTempQuantLanes = new CTypedPtrArray<Lane>();
        protected bool useMedianForProfile;
        protected int matching_type, matching_vector;
        protected bool matchingStdLane;
        protected bool bTierMoved;
        protected bool bOldLookup;
        protected bool molecularSizeCalculated;
        protected CArray<CPoint> corner_points = new CArray<CPoint>();
        /// <summary>
        /// Passed to CRfLine.CalculatePoints in UpdateRfLines when Rf line points are computed
        /// between handles; Initialize sets it true.
        /// </summary>
        public bool b_rf_use_curve;

        /// <summary>
        /// Channel 0 of the array becomes the reference image and the array length sets the channel
        /// count, so an empty array throws on the first index. Initialize(1) then resets the rest
        /// of the state.
        /// </summary>
        public Gel(CTiff[] tiff)
        {
            m_pTiff = tiff[0];
            m_multiChannelTiff = tiff;
            m_nNumberOfChannels = tiff.Length;

            m_UserAOI = CRect.zero;

            no_of_lanes = 0;
            cur_lane_number = 1;
            Initialize(1);
        }

        /// <summary>
        /// Runs the primary detector on all channels over the image interior intersected with the
        /// user AOI, then post-processes the result into lanes. pGelExtremes is cleared and
        /// receives exactly one entry: cx is the top of gel and cy the bottom found by
        /// post-processing. The entry is (0,0) when the scan area is empty, detection fails or
        /// bCombining is false. The detector object is kept only when combining and successful,
        /// which SelectBestLaneDetection needs. Every lane is re-created by OnAnalyse(-2) at the
        /// end, whether or not detection succeeded.
        /// </summary>
        public bool AutoDetectLanes(eAutoLaneType LaneType, bool bCombining, CArray<CSize> pGelExtremes)
        {
            bool bReturn;
            pGelExtremes.RemoveAll();
            bReturn = false;

            m_pAutoLaneDetector = new CAutoLaneDetector();

            bool invert_numbers = GetInvertNumbers();

            CRect inr;
            // The scan area is the full width and rows 1 to height - 2, skipping the first and
            // last image rows; for a 600-row image that is rows 1..598 before the AOI
            // intersection.
            inr.right = m_pTiff.GetImageWidth() - 1;
            inr.left = 0;
            inr.top = 1;
            inr.bottom = m_pTiff.GetImageHeight() - 2;
            inr.IntersectRect(m_UserAOI, inr);

            // An empty intersection skips detection and reports (0,0) extremes; bReturn stays
            // false, so the detector is dropped.
            if (!inr.IsRectEmpty())
            {
                bool detected;

                int bottom_of_gel;


                // Detection uses every channel and reports the gel bottom through bottom_of_gel;
                // the top of gel used below is the larger of that value and GetTopOfGel.
                detected = m_pAutoLaneDetector.DetectLanes(m_multiChannelTiff, inr, out bottom_of_gel);
                int top_of_gel = 0;
                if (detected)
                    top_of_gel = System.Math.Max(bottom_of_gel, m_pAutoLaneDetector.GetTopOfGel());


                // The first extreme starts as (top_of_gel, 0). cy is filled in only after
                // successful post-processing, and both are zeroed again below unless combining
                // succeeded.
                pGelExtremes.Add(CSize.sz(top_of_gel, 0));

                if (detected)
                {
                    CRect aoi = m_pAutoLaneDetector.GetAOI();
                    float estimated_lane_width = m_pAutoLaneDetector.GetLaneWidth();
                    int percent_width = m_pAutoLaneDetector.GetPercentWidth();
                    // Rejects detections whose lanes would be three pixels wide or less: AOI width
                    // divided by the lane count, times the percentage width, truncated. A
                    // 400-pixel AOI with 10 lanes at 70 percent gives 28 and passes; with 100
                    // lanes it gives 2.8, truncated to 2, and fails.
                    if ((int)(((aoi.right - aoi.left + 1) / (float)m_pAutoLaneDetector.GetNoOfLanes()) * percent_width / (float)(100f)) <= 3)
                        detected = false;
                    else
                    {
                        // Lanes are built downward from the top of gel rather than from the
                        // detector's own AOI top.
                        aoi.top = top_of_gel;
                        int bottom_of_gel2 = 0;
                        // Post-processing turns the AOI into bent lanes and reports the bottom it
                        // trimmed the gel to through bottom_of_gel2.
                        detected = AutoPostProcessing(aoi, estimated_lane_width, percent_width, LaneType, m_pAutoLaneDetector, ref bottom_of_gel2);
                        pGelExtremes.SetAt(0, CSize.sz(pGelExtremes.GetAt(0).cx, bottom_of_gel2));
                    }
                }

                // AutoDetectLanesAlt only applies extremes greater than zero, so zeroing them here
                // means a non-combined or failed run puts no limits on the alternative detector.
                if (!bCombining || !detected)
                    pGelExtremes.SetAt(0, CSize.sz(0, 0));

                // Stretch boxes are refreshed even when detection failed. ClearSomeMemory is then
                // called on the detector, which may still be kept for combining.
                UpdateAutomaticStretchBoxes();
                m_pAutoLaneDetector.ClearSomeMemory();

                if (detected)
                    bReturn = true;
            }
            else
                pGelExtremes.Add(CSize.sz(0, 0));


            // SelectBestLaneDetection returns early unless both detector fields are set, so
            // dropping the detector here excludes this run from any later merge.
            if (!bCombining || !bReturn)
                m_pAutoLaneDetector = null;

            SetInvertNumbers(invert_numbers);
            // -2 makes OnAnalyse re-create every lane from the images and update Rf lines for
            // tiers that gained lanes; with no lanes it returns early.
            OnAnalyse(-2);
            return bReturn;
        }



        /// <summary>
        /// Returns the unit type of the channel's local MW standard, or the default text when that
        /// channel has no standard.
        /// </summary>
        internal string GetMWUnitType(int nChannelNum)
        {
            if (m_pLocalMWStds[nChannelNum] != null)
                return m_pLocalMWStds[nChannelNum].GetMWUnitType();

            return "Molecular Weight";
        }

        /// <summary>
        /// Runs the alternative detector on channel 0 once per tier and post-processes each tier
        /// into lanes. When pGelExtremes is given it must hold one entry per tier, or the method
        /// returns false at once; limits are then read from its entry at index 0. The return value
        /// becomes true once any tier yields lanes. The detector object persists across tiers and
        /// is kept only when combining and successful.
        /// </summary>
        internal bool AutoDetectLanesAlt(eAutoLaneType LaneType, bool bCombining, CArray<CSize> pGelExtremes)
        {
            if (pGelExtremes != null)
                if (pGelExtremes.GetSize() != tier_splitters.GetSize() + 1)
                    return false;

            bool rvAllLanesDetected = false;
            bool found_lanes = true;
            m_pAltLaneDetector = new CAltLaneDetector();

            // An empty user AOI means the whole first-channel image.
            CRect inr = m_UserAOI.IsRectEmpty() ? CRect.r(0, 0, m_multiChannelTiff[0].GetImageWidth(), m_multiChannelTiff[0].GetImageHeight()) : m_UserAOI;


            // Tier i spans from one row below splitter i-1 to one row above splitter i, inset one
            // pixel from the left, right, top and bottom image edges. With one splitter at 300 in
            // a 600-row image, tier 0 is rows 1..299 and tier 1 is rows 301..598.
            for (int i = 0; i < tier_splitters.GetSize() + 1; i++)
            {
                CRect tier_area;

                tier_area.right = m_pTiff.GetImageWidth() - 2;
                tier_area.left = 1;
                if (i == 0)
                    tier_area.top = 1;
                else
                    tier_area.top = tier_splitters[i - 1] + 1;

                if (i == tier_splitters.GetSize())
                    tier_area.bottom = m_multiChannelTiff[0].GetImageHeight() - 2;
                else
                    tier_area.bottom = tier_splitters[i] - 1;

                tier_area.IntersectRect(inr, tier_area);
                if (!tier_area.IsRectEmpty())
                {
                    // Tolerance of one percent of the tier height, rounded: a 298-row tier gives
                    // 2.98 + 0.5, truncated to 3.
                    int threshold = (int)(tier_area.Height() / 100.0 + 0.5);
                    CSize usr_ext;
                    usr_ext = CSize.sz(0, 0);

                    if (pGelExtremes != null)
                        usr_ext = pGelExtremes.GetAt(0);

                    // A positive bottom extreme moves the tier bottom up only when it lies more
                    // than the tolerance above it. With bottom 598 and tolerance 3, a cy of 590 is
                    // used but 596 is ignored.
                    if (usr_ext.cy > 0)
                        if (usr_ext.cy < tier_area.bottom - threshold)
                            tier_area.bottom = usr_ext.cy;

                    // A positive top extreme moves the tier top down only when it lies more than
                    // the tolerance below it, mirroring the bottom rule.
                    if (usr_ext.cx > 0)
                        if (usr_ext.cx > tier_area.top + threshold)
                            tier_area.top = usr_ext.cx;

                    // This detector scans only the first channel image, while the primary detector
                    // takes all channels.
                    found_lanes = m_pAltLaneDetector.DetectLanes(m_multiChannelTiff[0], tier_area, LaneType);
                    if (found_lanes)
                    {
                        CRect aoi = m_pAltLaneDetector.GetAOI();
                        float estimated_lane_width = m_pAltLaneDetector.GetLaneWidth();
                        int percent_width = m_pAltLaneDetector.GetPercentWidth();

                        // Same three-pixel minimum lane width check as the primary path, using
                        // this detector's AOI, lane count and percentage width.
                        if ((int)(((aoi.right - aoi.left + 1) / (float)m_pAltLaneDetector.GetNoOfLanes()) * percent_width / (float)(100f)) <= 3)
                            found_lanes = false;
                        else
                            found_lanes = AutoPostProcessingAlt(aoi, estimated_lane_width, percent_width, LaneType, m_pAltLaneDetector, bCombining);

                    }


                    // Stretch boxes are refreshed after every non-empty tier, whether or not lanes
                    // were found.
                    UpdateAutomaticStretchBoxes();

                    if (found_lanes)
                        rvAllLanesDetected = true;
                }
            }


            // The detector is dropped unless it is kept for SelectBestLaneDetection.
            if (!bCombining || !rvAllLanesDetected)
                m_pAltLaneDetector = null;

            return rvAllLanesDetected;
        }

        /// <summary>
        /// Converts a primary detection into lanes. It builds and bends a stretch box, pads missing
        /// edge lanes, analyses profiles and removes padding lanes that show no bands. It then cuts
        /// every lane's top and bottom to the span of its detected bands plus a margin, fits the
        /// box around the result and computes confidence. On success the detector records the first
        /// lane and final lane count for SelectBestLaneDetection. It returns false when the box
        /// cannot be created, no lanes were bent, or the trimmed height is under 12 pixels; in the
        /// last case the new lanes are deleted.
        /// </summary>
        private bool AutoPostProcessing(CRect AOI, float estimated_lane_width, int percent_width, eAutoLaneType LaneType, CAutoLaneDetector pAutoLaneDetector, ref int pBtmOfGel)
        {

            // The usable bottom is the detector's gel bottom less one percent of the image height,
            // by integer division: a 600-row image with gel bottom 580 gives 574. It caps the
            // trimmed bottom below and is reported to the caller.
            int bottom = FindVeryBottom(pAutoLaneDetector.GetImageRect().Height(), pAutoLaneDetector.GetBottomOfGel());
            AOI.bottom = bottom;
            pBtmOfGel = bottom;

            // Creates p_auto_temp_box over the AOI, numbered from cur_lane_number; failure here
            // ends the method with false.
            bool create_box_rv = AutoCreateStretchBox(AOI, percent_width, pAutoLaneDetector.GetNoOfLanes());
            if (create_box_rv)
            {
                // BendLanes appends the new lanes to the end of the list, commits the temporary
                // box as p_current_box and returns how many lanes it made; zero means failure.
                int lanes_bent = BendLanes((int)estimated_lane_width, percent_width, LaneType, pAutoLaneDetector);
                if (lanes_bent <= 0)
                {
                    p_auto_temp_box = null;
                    return false;
                }

                // The new lanes are found by number, from the box start number through start +
                // count - 1, so they must be numbered consecutively.
                int first_num_of_current_box = p_current_box.GetStartNumber();
                int last_num_of_current_box = first_num_of_current_box + lanes_bent - 1;

                Lane first_lane_of_current_box = m_lane;

                while (first_lane_of_current_box.GetNumber() != first_num_of_current_box)
                    first_lane_of_current_box = first_lane_of_current_box.GetNext();

                Lane last_lane_of_current_box = first_lane_of_current_box;
                while (last_lane_of_current_box.GetNumber() != last_num_of_current_box)
                    last_lane_of_current_box = last_lane_of_current_box.GetNext();

                CRect ImageRect = pAutoLaneDetector.GetImageRect();
                int lanes_added_to_left;
                int lanes_added_to_right;
                // Pads the run with lanes in the larger edge gap. The first and last references
                // move outward to the new end lanes, and the out counts report how many lanes were
                // added on each side.
                AddDummyLanes(ImageRect, (int)estimated_lane_width, ref first_lane_of_current_box, ref last_lane_of_current_box, out lanes_added_to_left, out lanes_added_to_right);
                lanes_bent += lanes_added_to_left + lanes_added_to_right;

                // OnAnalyse with a positive count starts at m_pSelectedLane, so the first lane of
                // the padded run is selected before exactly lanes_bent lanes are analysed.
                m_pSelectedLane = first_lane_of_current_box;

                OnAnalyse(lanes_bent);

                float[] max_profiles;
                float[] max_profiles_no_back;
                // Maximum profiles over the whole run, with and without background, give the
                // per-channel scale for band detection in DeleteEmptyLanes. Only the lanes padded
                // on the left are candidates, walked rightward from the first lane, and deletion
                // stops at the first lane showing a band.
                CreateProfileArrays(first_lane_of_current_box, lanes_bent, out max_profiles, out max_profiles_no_back);
                int lanes_deleted = DeleteEmptyLanes(ref first_lane_of_current_box, lanes_added_to_left, max_profiles, max_profiles_no_back);

                lanes_bent -= lanes_deleted;
                // Reversing the whole list makes GetNext walk leftward, so the same
                // DeleteEmptyLanes can check the right-hand padding lanes from the last lane
                // inward.
                ReverseLaneOrder();

                CreateProfileArrays(first_lane_of_current_box, lanes_bent, out max_profiles, out max_profiles_no_back);
                lanes_deleted = DeleteEmptyLanes(ref last_lane_of_current_box, lanes_added_to_right, max_profiles, max_profiles_no_back);

                lanes_bent -= lanes_deleted;

                // Restores the original list order; reversal does not touch lane numbers.
                ReverseLaneOrder();

                // The detector now records the first lane and surviving count of this run for
                // SelectBestLaneDetection.
                pAutoLaneDetector.SetFirstLane(first_lane_of_current_box);
                pAutoLaneDetector.SetActualNoOfLanes(lanes_bent);

                // min and max start at the extreme values so GetHighestAndLowestPoints can widen
                // them to the highest and lowest band positions across every lane and channel of
                // the run. These positions are added to AOI.top below, so they are taken as
                // offsets from the lane top.
                int max = 0, min = int.MaxValue;
                float max_value;
                float max_value_no_back;
                int lane_counter = 0;
                Lane ln = first_lane_of_current_box;
                while (ln != null && lane_counter < lanes_bent)
                {
                    for (int channel_num = 0; channel_num < m_nNumberOfChannels; channel_num++)
                    {
                        CChannelLane cl = ln.GetChannel(channel_num);
                        // Band detection is scaled by this channel's maximum profile across the
                        // run, with and without background.
                        max_value = GetMaxValue(false, first_lane_of_current_box, lanes_bent, channel_num);
                        max_value_no_back = GetMaxValue(true, first_lane_of_current_box, lanes_bent, channel_num);
                        cl.m_pBandDetection.DetectPeaks(6, 50, 3, max_value_no_back, max_value);
                        cl.m_pBandDetection.DetectEdges(0, 0, 0, max_value);
                        cl.m_pBandDetection.PutPeaksAtMax();
                        cl.MeasureLane();
                        cl.m_pBands.GetHighestAndLowestPoints(ref min, ref max);
                    }
                    ln = ln.GetNext();
                    lane_counter++;
                }

                // The bands found above were only needed to measure the vertical extent, so they
                // are cleared on every channel, which also clears matches on all lanes.
                for (int channel_num = 0; channel_num < GetNumberOfChannels(); channel_num++)
                {
                    ClearBands(channel_num, true);
                }

                //bottom
                int old_bottom = AOI.bottom;
                // The new bottom is the lowest band plus 3 percent of the resulting height, capped
                // at the usable bottom. With AOI top 50 and max 400 the bottom becomes 450; if
                // Height() is then 400, the margin is 12, giving 462, kept if the cap is larger.
                AOI.bottom = max + AOI.top;
                int y_diff = (int)(0.03f * AOI.Height());
                AOI.bottom += y_diff;
                AOI.bottom = System.Math.Min(AOI.bottom, bottom);
                int lane_height = AOI.Height();

                // A lane height under 12 pixels abandons the run: its lanes are deleted and the
                // detector's lane record is cleared, so it cannot be merged.
                if (lane_height < 12)
                {
                    DeleteLanes(first_lane_of_current_box, lanes_bent);
                    pAutoLaneDetector.SetFirstLane(null);
                    pAutoLaneDetector.SetActualNoOfLanes(0);
                    return false;
                }
                ln = first_lane_of_current_box;
                lane_counter = 0;
                while (ln != null && lane_counter < lanes_bent)
                {
                    // Every lane of the run gets the same height; SetLaneHeight receives the gel
                    // as its first argument.
                    ln.SetLaneHeight(this, lane_height);
                    ln = ln.GetNext();
                    lane_counter++;
                }
                //top
                int old_top = AOI.top;
                // The new top is the highest band less 3 percent of the remaining height, but
                // never above the old AOI top.
                AOI.top = min + AOI.top;
                y_diff = (int)(0.03f * AOI.Height());
                AOI.top -= y_diff;
                AOI.top = System.Math.Max(AOI.top, old_top);
                lane_height = AOI.Height();
                if (lane_height < 12)
                {
                    DeleteLanes(first_lane_of_current_box, lanes_bent);
                    pAutoLaneDetector.SetFirstLane(null);
                    pAutoLaneDetector.SetActualNoOfLanes(0);
                    return false;
                }
                ln = first_lane_of_current_box;
                lane_counter = 0;
                while (ln != null && lane_counter < lanes_bent)
                {
                    ln.SetLaneHeightTop(this, lane_height);
                    ln = ln.GetNext();
                    lane_counter++;
                }

                if (p_current_box != null)
                {
                    //now move the stretch box
                    CPoint topleft, topright, bottomleft, bottomright, old_topleft, old_topright, old_bottomleft, old_bottomright;
                    // The box corners move to the outer handle positions of the first and last
                    // lanes, clamped to the detector's image rectangle. Each
                    // IsBoxGrimaceHandleCloseEnough and MoveStretchBox pair gives an old corner,
                    // then a new point on the same box, so later moves see the result of earlier
                    // ones; keep the pairs and their order together.
                    p_current_box.GetCornersExt(out old_topleft, out old_bottomleft, out old_topright, out old_bottomright);
                    topleft = first_lane_of_current_box.GetTopLeftHandlePos();
                    bottomleft = first_lane_of_current_box.GetBottomLeftHandlePos();
                    topright = last_lane_of_current_box.GetTopRightHandlePos();
                    bottomright = last_lane_of_current_box.GetBottomRightHandlePos();
                    CRect imageRect = pAutoLaneDetector.GetImageRect();
                    topleft.x = System.Math.Max(topleft.x, imageRect.left);
                    topleft.y = System.Math.Max(topleft.y, imageRect.top);
                    bottomleft.x = System.Math.Max(bottomleft.x, imageRect.left);
                    bottomleft.y = System.Math.Min(bottomleft.y, imageRect.bottom);
                    topright.x = System.Math.Min(topright.x, imageRect.right);
                    topright.y = System.Math.Max(topright.y, imageRect.top);
                    bottomright.x = System.Math.Min(bottomright.x, imageRect.right);
                    bottomright.y = System.Math.Min(bottomright.y, imageRect.bottom);
                    // Moves are bounded by the whole document size of the reference image.
                    CSize sizeDoc = m_pTiff.GetSize();
                    CRect wind_rect;
                    wind_rect.left = 0;
                    wind_rect.right = sizeDoc.cx;
                    wind_rect.top = 0;
                    wind_rect.bottom = sizeDoc.cy;
                    //move old stretch box to its new place
                    p_current_box.IsBoxGrimaceHandleCloseEnough(old_bottomright, 1.0, wind_rect);
                    p_current_box.MoveStretchBox(bottomleft, 1.0, wind_rect, false, false);

                    p_current_box.IsBoxGrimaceHandleCloseEnough(old_bottomleft, 1.0, wind_rect);
                    p_current_box.MoveStretchBox(bottomright, 1.0, wind_rect, false, false);

                    p_current_box.IsBoxGrimaceHandleCloseEnough(old_topleft, 1.0, wind_rect);
                    p_current_box.MoveStretchBox(topleft, 1.0, wind_rect, false, false);

                    p_current_box.IsBoxGrimaceHandleCloseEnough(old_topright, 1.0, wind_rect);
                    p_current_box.MoveStretchBox(topright, 1.0, wind_rect, false, false);

                }
                m_pSelectedLane = first_lane_of_current_box;

                // Rf lines and Rf values are rebuilt only when trimming changed the AOI top or
                // bottom.
                if ((AOI.bottom != old_bottom) | (AOI.top != old_top))
                {
                    UpdateRfLines();
                    CalculateRfs();
                }
                // Blends the regularity confidence set by BendLanes with an image-based confidence
                // for each lane of the run.
                CalcConfUsingImage(first_lane_of_current_box, lanes_bent);

            }


            return create_box_rv;
        }

        /// <summary>
        /// Size of the channel 0 image, used for Rf line widths and tier rectangles.
        /// </summary>
        public CSize GetSizeOfDisplayImage()
        {
            return CSize.sz(m_pTiff.GetImageWidth(), m_pTiff.GetImageHeight());
        }

        /// <summary>
        /// Adds lanes only where one edge gap could hold at least two more lanes than the other,
        /// and only on that side, by the difference. A gap holds (gap - half a lane width) / lane
        /// width lanes, truncated. With image edges 0 and 639, lane width 40, first lane left edge
        /// 220 and last lane right edge 500, the left gap holds (220 - 20) / 40 = 5 and the right
        /// holds (639 - 500 - 20) / 40 = 2. So 3 lanes are added on the left and none on the right.
        /// </summary>
        private void AddDummyLanes(CRect ImageRect, int LaneWidth, ref Lane ppFirstLane, ref Lane ppLastLane, out int pLanesAddedLeft, out int pLanesAddedRight)
        {
            //add any lane which should exist - but currently do not
            int NoOfLanesToAddRightEnd = (ImageRect.right - ppLastLane.GetRightMostPoint() - LaneWidth / 2) / LaneWidth;
            int NoOfLanesToAddLeftEnd = (ppFirstLane.GetLeftMostPoint() - LaneWidth / 2 - ImageRect.left) / LaneWidth;

            pLanesAddedRight = 0;
            pLanesAddedLeft = 0;

            // A difference under two adds nothing, and both out counts stay zero.
            if (System.Math.Abs(NoOfLanesToAddLeftEnd - NoOfLanesToAddRightEnd) < 2)
                return;

            if (NoOfLanesToAddLeftEnd > NoOfLanesToAddRightEnd)
            {
                NoOfLanesToAddLeftEnd -= NoOfLanesToAddRightEnd;
                NoOfLanesToAddRightEnd = 0;
            }
            else
            {
                NoOfLanesToAddRightEnd -= NoOfLanesToAddLeftEnd;
                NoOfLanesToAddLeftEnd = 0;
            }

            for (int i = 0; i < NoOfLanesToAddRightEnd; i++)
            {
                // A right-hand lane takes the number after the current last lane, and every lane
                // already after it moves up by one to keep the numbers consecutive.
                Lane ln = new Lane(m_nNumberOfChannels, ppLastLane.GetNumber() + 1);

                if (ln == null)//not enough memory return failed
                    break;

                //else increase the number of the following lanes
                Lane lp;
                for (lp = ppLastLane.GetNext(); lp != null; lp = lp.GetNext())
                    lp.SetNumber(lp.GetNumber() + 1);

                no_of_lanes++;
                cur_lane_number++;

                // Linked directly after the current last lane, which is then replaced by the new
                // lane, so the next copy is offset from it.
                ln.SetNext(ppLastLane.GetNext());
                ppLastLane.SetNext(ln);

                ln.SetStretchBox(p_current_box);

                // Built as a copy of its left neighbour offset by LaneWidth.
                ln.CreateOffsetCopy(ppLastLane, LaneWidth, m_multiChannelTiff[0].GetImageWidth() - 1, 1);

                //now update profile display box
                CPoint endpoint;
                endpoint.y = ppLastLane.GetFirstPixelCoord().x + LaneWidth;
                endpoint.x = ppLastLane.GetFirstPixelCoord().y;
                int height = ppLastLane.GetLaneHeight();
                // The box is told of the added lane with the neighbour's height; false is used on
                // this side and true in the left-hand loop.
                p_current_box.AddLane(endpoint, height, false);

                ppLastLane = ln;
                pLanesAddedRight++;
            }

            // A left-hand lane takes the current first lane's number; that lane and all lanes
            // after it move up by one.
            for (int i = 0; i < NoOfLanesToAddLeftEnd; i++)
            {
                Lane ln = new Lane(m_nNumberOfChannels, ppFirstLane.GetNumber());

                if (ln == null)//not enough memory return failed
                    break;

                //else increase the number of the following lanes
                Lane lp;
                for (lp = ppFirstLane; lp != null; lp = lp.GetNext())
                    lp.SetNumber(lp.GetNumber() + 1);

                no_of_lanes++;
                cur_lane_number++;

                ln.SetNext(ppFirstLane);
                ln.SetStretchBox(p_current_box);
                //and update the previous lane too

                lp = m_lane;
                // The list is singly linked, so the lane before the current first lane is found by
                // scanning from m_lane; when the first lane is the head, the new lane becomes the
                // head below.
                bool done = false;
                while (lp != null && !done)
                {
                    if (lp.GetNext() == ppFirstLane)
                    {
                        done = true;
                        lp.SetNext(ln);
                    }
                    else
                        lp = lp.GetNext();
                }
                // Copy shifted one lane width to the left of its neighbour.
                ln.CreateOffsetCopy(ppFirstLane, -LaneWidth, m_multiChannelTiff[0].GetImageWidth() - 1, 1);

                //now update profile display box
                CPoint startpoint;
                startpoint.y = ppFirstLane.GetFirstPixelCoord().x - LaneWidth;
                startpoint.x = ppFirstLane.GetFirstPixelCoord().y;
                int height = ppFirstLane.GetLaneHeight();
                p_current_box.AddLane(startpoint, height, true);
                if (ppFirstLane == m_lane)
                    m_lane = ln;


                ppFirstLane = ln;
                // The leftmost added lane ends up selected; the caller then selects the run's
                // first lane.
                m_pSelectedLane = ln;
                pLanesAddedLeft++;

            }
        }



        /// <summary>
        /// Pixel values of the image area between the two points, for one channel.
        /// </summary>
        public int[] GetImageStripe(int nChannelIndex, CPoint ptStart, CPoint ptEnd)
        {
            return GetSingleChannelTiff(nChannelIndex).GetImageRect(ptStart, ptEnd).pixels;
        }

        public CTiff GetSingleChannelTiff(int nChannelIndex)
        {
            return m_multiChannelTiff[nChannelIndex];
        }

        /// <summary>
        /// Fills lane_profile with the column averages of no_stripes horizontal stripes of channel
        /// 0, each height_step rows tall, starting at y_start. Stripe j occupies lane_profile[j *
        /// width .. j * width + width - 1], so the array needs width * no_stripes entries.
        /// </summary>
        public void CalculateLanesProfile(double[] lane_profile, int no_stripes, int height_step, int y_start)
        {
            int width = m_multiChannelTiff[0].GetImageWidth();

            CPoint startpoint;
            startpoint = default(CPoint);

            CPoint endpoint;
            endpoint = default(CPoint);

            startpoint.x = 0;
            endpoint.x = width - 1;

            for (int j = 0; j < no_stripes; j++)
            {
                startpoint.y = y_start + height_step * j;
                endpoint.y = y_start + height_step * (j + 1);
                int nChannelIndex = 0;
                int[] pixels = GetImageStripe(nChannelIndex, startpoint, endpoint);
                double total;
                int pixel_value;
                // The stripe pixels are read as rows of width values, and column i sums pixels i,
                // i + width, i + 2 * width and so on for height_step rows. With width 4 and
                // height_step 2, column 1 averages pixels[1] and pixels[5].
                int stop = height_step * width;
                for (int i = 0; i < width; i++)
                {
                    total = 0;
                    int count = i;

                    while (count < stop)
                    {
                        pixel_value = pixels[count];
                        total = total + pixel_value;
                        count = count + width;
                    }
                    // Dividing by the row count makes the value an average, independent of stripe
                    // height.
                    lane_profile[i + (j * width)] = total / height_step;
                }
            }
        }

        /// <summary>
        /// Quicksorts one row of pToSort in ascending order over columns StartAtCol..EndAtCol and
        /// applies the same moves to pToKeepTrack, so each tracking entry stays with its value. The
        /// first element is the pivot, and values equal to it go to the greater side. For example,
        /// 5, 2, 8, 5 splits into less 2 and greater 8, 5 and is written as 2, 5, 8, 5; sorting the
        /// greater part then gives 2, 5, 5, 8. Recursion depth grows with the segment length when
        /// the input is already sorted.
        /// </summary>
        public void SortLaneSegments(IntegerMatrix pToSort, IntegerMatrix pToKeepTrack, int row, int StartAtCol, int EndAtCol)
        {

            //currently does a Quicksort
            //choose pivot value to be first one for now
            CArray<int> less;
            less = new CArray<int>();

            CArray<int> lesstrack;
            lesstrack = new CArray<int>();

            CArray<int> greater;
            greater = new CArray<int>();

            CArray<int> greatertrack;
            greatertrack = new CArray<int>();
            int pivot = pToSort[StartAtCol, row];
            int tracker = pToKeepTrack[StartAtCol, row];

            //now have pivot value, put each value bigger than this in bigger array
            // each one smaller in the smaller array
            int value, tk;
            for (int i = StartAtCol + 1; i <= EndAtCol; i++)
            {

                value = pToSort[i, row];
                tk = pToKeepTrack[i, row];
                if (value < pivot)
                {
                    less.Add(value);
                    lesstrack.Add(tk);
                }
                else
                {
                    greater.Add(value);
                    greatertrack.Add(tk);
                }
            }

            //now have two arrays... one with less than pivot vals, and another with ones greater than pivot vals
            //sort the array with smaller vals first, then put the pivot, and then sort the bigger ones

            int nSizeOfLess, nSizeOfGreater, pivot_pos;
            nSizeOfLess = less.GetSize();
            nSizeOfGreater = greater.GetSize();
            // The pivot lands just after all smaller values, which is its final sorted position.
            pivot_pos = StartAtCol + nSizeOfLess; //old pivot position


            for (int i = 0; i < nSizeOfLess; i++)
            {
                pToSort[StartAtCol + i, row] = less[i];
                pToKeepTrack[StartAtCol + i, row] = lesstrack[i];
            }
            pToSort[pivot_pos, row] = pivot;
            pToKeepTrack[pivot_pos, row] = tracker;
            for (int i = 0; i < nSizeOfGreater; i++)
            {
                pToSort[pivot_pos + 1 + i, row] = greater[i];
                pToKeepTrack[pivot_pos + 1 + i, row] = greatertrack[i];
            }

            //now need to recursively quick sort each bit.. if they have more than one element in the array
            if (nSizeOfLess > 1)
                SortLaneSegments(pToSort, pToKeepTrack, row, StartAtCol, pivot_pos - 1);

            // Only segments with two or more elements are sorted further.
            if (nSizeOfGreater > 1)
                SortLaneSegments(pToSort, pToKeepTrack, row, pivot_pos + 1, EndAtCol);
        }

        /// <summary>
        /// Refines detected lane centres using image brightness. For each new lane and each inner
        /// stripe, it sums the stripe's column-average profile over a window around the lane
        /// centre. It then sorts the lanes of every stripe by that sum while tracking lane indices,
        /// and asks the lane matrix to resolve overlaps in up to five passes before refitting its
        /// curves. It does nothing without a temporary box or a centre matrix.
        /// </summary>
        public void AdjustLanePositions(CLaneCentresMatrix pLaneCentres, int no_of_new_lanes, int no_of_positions, int lane_width, int percent_width)
        {
            if (p_auto_temp_box == null || pLaneCentres == null)
                return;

            CPoint begin, end;
            p_auto_temp_box.GetCorners(out begin, out end);

            int width = end.x - begin.x;
            int height = end.y - begin.y;

            int image_height = m_multiChannelTiff[0].GetImageHeight();
            int image_width = m_multiChannelTiff[0].GetImageWidth();
            // The first and last positions are excluded, so the eight positions from BendLanes
            // give six stripes; a 300-pixel box then has stripes 50 rows tall.
            int nRegionStripes = no_of_positions - 2; //all but left and right lanes
            int nStripeHeight = height / nRegionStripes;

            // One row of profile per stripe, each as wide as the image, starting at the box top.
            double[] lanes_profile = new double[image_width * nRegionStripes];
            //calculate lane profile for"nRegionStripes" stripes horizontal lines of image
            CalculateLanesProfile(lanes_profile, nRegionStripes, nStripeHeight, begin.y);

            IntegerMatrix lanes_criteria = new IntegerMatrix(no_of_new_lanes, nRegionStripes);
            double criterion = 0;
            int start = 0;
            int stop = 0;

            //compute for each row the band profile across lanes
            //trick - > averages along the lanes
            for (int i = 0; i < no_of_new_lanes; i++)
            {
                int j = 0;
                // Centre column j + 1 belongs to stripe j, because column 0 is the excluded first
                // position.
                int lane_center_index = 1;
                while (j < nRegionStripes)
                {
                    criterion = 0;
                    // The window extends box width / (2 * lane count) on each side of the centre.
                    // A 400-pixel box with 10 lanes gives plus or minus 20, clipped to the image;
                    // the stop column itself is not summed.
                    start = (int)(pLaneCentres[i, lane_center_index] - width / (no_of_new_lanes * 2));
                    stop = (int)(pLaneCentres[i, lane_center_index] + width / (no_of_new_lanes * 2));

                    start = System.Math.Max(0, start);
                    stop = System.Math.Min(stop, image_width - 1);



                    for (int k = start; k < stop; k++)
                    {
                        criterion += lanes_profile[k + (j * image_width)];
                    }

                    // Scaling by 1000 before truncation keeps three decimals of the sum in the
                    // integer matrix: 12.3456 becomes 12345.
                    lanes_criteria[i, j] = (int)(1000 * criterion); //trick, make it bigger 
                    j++;
                    lane_center_index++;
                }

            }

            // The tracking matrix starts in identity order, so after sorting, each stripe row
            // lists lane indices from dimmest to brightest.
            IntegerMatrix lane_numbers_track = new IntegerMatrix(no_of_new_lanes, nRegionStripes);

            //init matrix, put numbers in order.. then sort lanes_critera, keeping matrix tracking them
            for (int j = 0; j < nRegionStripes; j++)
            {
                for (int i = 0; i < no_of_new_lanes; i++)
                {
                    lane_numbers_track[i, j] = i;
                }
            }

            //sort    lanes_criteria[i, j*image_width]  and keep track in matrix... horizontal sort
            for (int i = 0; i < nRegionStripes; i++)
            {
                // Each stripe row is sorted independently across all lanes.
                SortLaneSegments(lanes_criteria, lane_numbers_track, i, 0, no_of_new_lanes - 1);
            }

            int intersection;//intersection point for left lanes with right lanes
            // Allowed overlap between neighbouring lanes, in pixels: 70 percent of a 40-pixel lane
            // is 28.
            intersection = (int)((percent_width / 100f) * lane_width);
            int i_iterations = 5;

            // AdjustForOverlaps is repeated at most five times and stops early when it returns
            // false.
            for (int iter = 0; iter < i_iterations; iter++)
            {
                if (!pLaneCentres.AdjustForOverlaps(lane_numbers_track, intersection))
                {
                    break;
                }

            }

            // Refits the centre curves over the image height without requesting per-lane
            // positions.
            pLaneCentres.RefitCurves(image_height, null);
        }

        /// <summary>
        /// Appends no_new_lanes lanes after the current tail, numbered upward from the temporary
        /// box's start number and attached to that box. It then places each lane from the integer
        /// centre matrix along its stripe centres. The lanes after the old tail are exactly the new
        /// ones, so the placement loop runs from the first new lane to the end of the list.
        /// no_of_lanes grows by the count, but cur_lane_number is left for the caller.
        /// </summary>
        public void CreateAutoLanes(CLaneDetectionPreferences lanePrefs, IntegerMatrix lane_centres, int no_new_lanes, int no_stripes, CArray<bool> pStraightLanes = null)
        {
            CPoint top_left, bottom_right;
            p_auto_temp_box.GetCorners(out top_left, out bottom_right);

            int width = bottom_right.x - top_left.x;
            int height = bottom_right.y - top_left.y;

            // Lane width in pixels from the preference percentage: 70 percent of a 400-pixel box
            // split into 10 lanes is 70 * 400 / 1000 = 28.
            int laneWidthPixels = lanePrefs.percentageWidth * width / (no_new_lanes * 100);


            Lane ln = null;
            Lane next_lane = null;
            Lane last_lane = null;
            Lane lp = m_lane;
            // Walks to the tail so the new lanes are appended after every existing lane.
            while (lp != null)
            {
                last_lane = lp;
                lp = lp.GetNext();
            }

            int lane_number = p_auto_temp_box.GetStartNumber();
            next_lane = last_lane;

            int i;
            for (i = 0; i < no_new_lanes; i++)
            {
                ln = new Lane(1, lane_number); //don't apply gradient
                ln.SetStretchBox(p_auto_temp_box);
                if (ln == null)
                {
                    Lane lt = m_lane;

                    for (int j = 0; j < i; j++)
                        lt = lt.GetNext();

                    no_of_lanes = 0;
                    return;
                }

                if (next_lane != null)
                    next_lane.SetNext(ln);
                else
                    m_lane = ln;

                next_lane = ln;

                lane_number++;
            }

            // The first new lane follows the old tail, or is the head when the list was empty.
            if (last_lane != null)
                m_pSelectedLane = last_lane.GetNext();
            else
                m_pSelectedLane = m_lane;

            int current_lane = 0;
            lp = m_pSelectedLane;

            int top, height_of_lane;
            top = top_left.y;
            //Calculate y-postions for profile heights.
            //Proportion lane height accoring to number of stripes
            int[] stripes_ypos_array = new int[no_stripes];//contains y-positions of profile midde

            // Y centre of each stripe: box top + half a stripe + j stripes. A box at y 50, 300
            // pixels high, with six stripes gives 75, 125, 175, 225, 275 and 325.
            for (int j = 0; j < no_stripes; j++)
                stripes_ypos_array[j] = top_left.y + height / (2 * no_stripes) + ((height * j) / no_stripes);

            while (lp != null)
            {
                bool bStraight = false;

                // A lane is straight only when the detector's flag array has an entry for its
                // index and that entry is true.
                if (pStraightLanes != null)
                    if (current_lane <= pStraightLanes.GetUpperBound())
                        bStraight = pStraightLanes.GetAt(current_lane);

                // Each lane's top and length come from the box's top and bottom centre for that
                // lane index.
                top = p_auto_temp_box.GetTopLaneCentre(current_lane, no_new_lanes, 100).y;
                height_of_lane = p_auto_temp_box.GetBottomLaneCentre(current_lane, no_new_lanes, 100).y - top;
                lp.SetAutoPos(height_of_lane, lane_centres, current_lane, no_stripes, top, laneWidthPixels, stripes_ypos_array, bStraight);
                lp = lp.GetNext();
                current_lane++;
            }
            no_of_lanes += no_new_lanes;
        }

        /// <summary>
        /// Turns the temporary box into bent lanes with the primary detector. It fills the
        /// detector's lane matrix over eight horizontal stripes of the box, refines it with
        /// AdjustLanePositions, optionally makes the lanes vertical, converts the centres to
        /// integers and creates the lanes. The temporary box is then committed as p_current_box and
        /// added to stretch_boxes, and each new lane's confidence starts at the detector's
        /// regularity for that lane. Returns the lane count, or 0 when the lane matrix cannot be
        /// filled; a missing detector or temporary box throws.
        /// </summary>
        private int BendLanes(int lane_width, int percent_width, eAutoLaneType LaneType, CAutoLaneDetector pAutoLaneDetector)
        {
            if (pAutoLaneDetector == null || p_auto_temp_box == null)
                throw new Exception("BendLanes FAIL");

            int NumberOfLocations = 6;

            // Six sample positions plus a wider stripe at each end make eight.
            int no_stripes = NumberOfLocations + 2;  //plus two to use wider stripes for first and last 
            int no_lanes = p_auto_temp_box.GetNoLanes();
            CPoint topleft, bottomright;
            p_auto_temp_box.GetCorners(out topleft, out bottomright);
            int height = bottomright.y - topleft.y;
            if (!pAutoLaneDetector.FillLaneMatrix(no_stripes, 1, topleft.y, height, LaneType))
                return 0;

            //now have a lovely array of laneleft, lanecentre and laneright positions
            //try to compute best fitting lanes using matrix
            AdjustLanePositions(pAutoLaneDetector.GetLaneMatrix(), no_lanes, no_stripes, lane_width, percent_width);


            // For the vertical lane type, the detector's lanes are made vertical after refinement
            // and before the centres are read.
            if (eAutoLaneType.LT_VERTICAL == LaneType)
                pAutoLaneDetector.MakeLanesVertical();

            //now want to add lane centres to lane, but also need to get goodness of fit, and combine with regularity to
            //get confidence values
            float[] regularity_array = new float[no_lanes];
            pAutoLaneDetector.GetLanesRegularity(regularity_array);

            //need lane  centres as ints,  not doubles or floats
            IntegerMatrix int_lane_centres = new IntegerMatrix(no_lanes, no_stripes);  //lanes along, stripes down

            // Centre positions are read as integers, with the image width passed to the detector.
            pAutoLaneDetector.GetIntLaneCentres(int_lane_centres, m_multiChannelTiff[0].GetImageWidth());

            CArray<bool> WhichLanesAreStraight = new CArray<bool>();

            pAutoLaneDetector.WhichLanesAreStraight(WhichLanesAreStraight);

            CreateAutoLanes(LaneDetect.g_laneDetectPrefs, int_lane_centres, no_lanes, NumberOfLocations, WhichLanesAreStraight);
            // Commits the box: it joins stretch_boxes, becomes current and loses its temporary
            // flag, and cur_lane_number moves past the last lane.
            stretch_boxes.AddTail(p_auto_temp_box);
            p_current_box = p_auto_temp_box;
            p_current_box.SetTemp(false);
            p_auto_temp_box = null;
            cur_lane_number = no_of_lanes + 1;

            //find first lane of p_current_box
            int first_num_of_current_box = p_current_box.GetStartNumber();
            Lane lane_ptr = m_lane;
            bool found = false;
            while (!found && lane_ptr != null)
            {
                if (lane_ptr.GetNumber() == first_num_of_current_box)
                    found = true;
                else
                    lane_ptr = lane_ptr.GetNext();
            }
            pAutoLaneDetector.SetFirstLane(lane_ptr);
            pAutoLaneDetector.SetActualNoOfLanes(no_lanes);

            int lp;
            // Regularity values are assigned in list order to the box's lanes, one per lane.
            for (lp = 0; lane_ptr != null && lp < no_lanes; lane_ptr = lane_ptr.GetNext(), lp++)
            {
                lane_ptr.SetConfidence(regularity_array[lp]);
            }
            return no_lanes;//no lanes bent
        }

        /// <summary>
        /// Creates the temporary box over the AOI only when the AOI is at least 5 wide and 12 high.
        /// Success also needs the box not to report its lanes as too thin, a check
        /// AutoCreateStretchBoxAlt does not make. p_auto_temp_box is replaced even when Create
        /// fails.
        /// </summary>
        public bool AutoCreateStretchBox(CRect AOI, int percent_width, int no_of_new_lanes)
        {
            //for automatic lane creation

            bool result = false;
            if ((AOI.Width() >= 5) && (AOI.Height() >= 12))
            {
                CPoint pos;
                pos.x = AOI.left;
                pos.y = AOI.top;
                CPoint ex;
                ex.x = AOI.right;
                ex.y = AOI.bottom;
                p_auto_temp_box = new CStretchBox();
                result = p_auto_temp_box.Create(pos, ex, 1.0, no_of_new_lanes, percent_width, cur_lane_number) && !p_auto_temp_box.LanesAreTooThin(false);

            }
            return result;
        }


        /// <summary>
        /// Raises the gel bottom by one percent of the image height, by integer division: height
        /// 600 and bottom 580 give 574, and a height below 100 leaves the bottom unchanged.
        /// </summary>
        public int FindVeryBottom(int ImageHeight, int BtmOfGel)
        {
            return (BtmOfGel - ImageHeight / 100);
        }



        /// <summary>
        /// Alternative-detector counterpart of AutoPostProcessing, with four differences. The AOI
        /// bottom is not pulled up first, and padding uses AddDummyLanesAlt with the percentage
        /// width. The empty-lane check at each edge also covers the original end lane when the run
        /// has more than one lane. The trimmed bottom and top are limited by the detector's image
        /// rectangle instead of the gel bottom and the old AOI top. Return values and the detector
        /// record follow the same rules.
        /// </summary>
        private bool AutoPostProcessingAlt(CRect AOI, float estimated_lane_width, int percent_width, eAutoLaneType LaneType, CAltLaneDetector pAltLaneDetector, bool bCombining)
        {

            bool create_box_rv;
            create_box_rv = AutoCreateStretchBoxAlt(AOI, percent_width, pAltLaneDetector.GetNoOfLanes());
            if (create_box_rv)
            {
                int lanes_bent = BendLanesAlt((int)estimated_lane_width, percent_width, LaneType, pAltLaneDetector);
                if (lanes_bent <= 0)
                {
                    p_auto_temp_box = null;
                    return false;
                }

                int first_num_of_current_box = p_current_box.GetStartNumber();
                int last_num_of_current_box = first_num_of_current_box + lanes_bent - 1;

                Lane first_lane_of_current_box = m_lane;

                while (first_lane_of_current_box.GetNumber() != first_num_of_current_box)
                    first_lane_of_current_box = first_lane_of_current_box.GetNext();

                Lane last_lane_of_current_box = first_lane_of_current_box;
                while (last_lane_of_current_box.GetNumber() != last_num_of_current_box)
                    last_lane_of_current_box = last_lane_of_current_box.GetNext();

                CRect ImageRect = pAltLaneDetector.GetImageRect();
                int lanes_added_to_left;
                int lanes_added_to_right;
                AddDummyLanesAlt(ImageRect, (int)estimated_lane_width, percent_width, ref first_lane_of_current_box, ref last_lane_of_current_box, out lanes_added_to_left, out lanes_added_to_right);
                lanes_bent += lanes_added_to_left + lanes_added_to_right;

                m_pSelectedLane = first_lane_of_current_box;

                OnAnalyse(lanes_bent);


                float max_value;
                float max_value_no_back;
                int lanes_deleted;

                // With more than one lane, the count passed is one more than the padding added, so
                // the original outermost lane can be removed too. If two lanes were padded on the
                // left, up to three are checked, stopping at the first with a band.
                if (lanes_bent > 1)
                {
                    float[] max_profiles;
                    float[] max_profiles_no_back;
                    CreateProfileArrays(first_lane_of_current_box, lanes_bent, out max_profiles, out max_profiles_no_back);
                    lanes_deleted = DeleteEmptyLanes(ref first_lane_of_current_box, lanes_added_to_left + 1, max_profiles, max_profiles_no_back);
                }
                else
                {
                    float[] max_profiles;
                    float[] max_profiles_no_back;
                    CreateProfileArrays(first_lane_of_current_box, lanes_bent, out max_profiles, out max_profiles_no_back);
                    lanes_deleted = DeleteEmptyLanes(ref first_lane_of_current_box, lanes_added_to_left, max_profiles, max_profiles_no_back);
                }

                lanes_bent -= lanes_deleted;
                // Same reversal as the primary path, so the right-hand end is checked from the
                // last lane inward.
                ReverseLaneOrder();

                if (lanes_bent > 1)
                {
                    float[] max_profiles;
                    float[] max_profiles_no_back;
                    CreateProfileArrays(first_lane_of_current_box, lanes_bent, out max_profiles, out max_profiles_no_back);
                    lanes_deleted = DeleteEmptyLanes(ref last_lane_of_current_box, lanes_added_to_right + 1, max_profiles, max_profiles_no_back);
                }
                else
                {
                    float[] max_profiles;
                    float[] max_profiles_no_back;
                    CreateProfileArrays(first_lane_of_current_box, lanes_bent, out max_profiles, out max_profiles_no_back);
                    lanes_deleted = DeleteEmptyLanes(ref last_lane_of_current_box, lanes_added_to_right, max_profiles, max_profiles_no_back);
                }

                lanes_bent -= lanes_deleted;

                ReverseLaneOrder();

                pAltLaneDetector.SetFirstLane(first_lane_of_current_box);
                pAltLaneDetector.SetActualNoOfLanes(lanes_bent);

                int max = 0, min = int.MaxValue;
                int lane_counter = 0;
                Lane ln = first_lane_of_current_box;
                while (ln != null && lane_counter < lanes_bent)
                {
                    for (int channel_num = 0; channel_num < m_nNumberOfChannels; channel_num++)
                    {
                        CChannelLane cl = ln.GetChannel(channel_num);
                        max_value = GetMaxValue(false, first_lane_of_current_box, lanes_bent, channel_num);
                        max_value_no_back = GetMaxValue(true, first_lane_of_current_box, lanes_bent, channel_num);
                        cl.m_pBandDetection.DetectPeaks(6, 50, 3, max_value_no_back, max_value);
                        cl.m_pBandDetection.DetectEdges(0, 0, 0, max_value);
                        cl.m_pBandDetection.PutPeaksAtMax();
                        cl.MeasureLane();
                        cl.m_pBands.GetHighestAndLowestPoints(ref min, ref max);
                    }
                    ln = ln.GetNext();
                    lane_counter++;
                }

                for (int channel_num = 0; channel_num < GetNumberOfChannels(); channel_num++)
                {
                    ClearBands(channel_num, true);
                }

                //bottom
                int old_bottom = AOI.bottom;
                AOI.bottom = max + AOI.top;
                int y_diff = (int)(0.03f * AOI.Height());
                AOI.bottom += y_diff;
                // The bottom is capped at the detector's image rectangle rather than at a gel
                // bottom.
                AOI.bottom = System.Math.Min(AOI.bottom, ImageRect.bottom);
                int lane_height = AOI.Height();

                if (lane_height < 12)
                {
                    DeleteLanes(first_lane_of_current_box, lanes_bent);
                    pAltLaneDetector.SetFirstLane(null);
                    pAltLaneDetector.SetActualNoOfLanes(0);
                    return false;
                }
                ln = first_lane_of_current_box;
                lane_counter = 0;
                while (ln != null && lane_counter < lanes_bent)
                {
                    ln.SetLaneHeight(this, lane_height);
                    ln = ln.GetNext();
                    lane_counter++;
                }
                //top
                int old_top = AOI.top;
                AOI.top = min + AOI.top;
                y_diff = (int)(0.03f * AOI.Height());
                AOI.top -= y_diff;
                // The top is floored at the image rectangle, so unlike the primary path it may
                // rise above the detector's AOI top.
                AOI.top = System.Math.Max(AOI.top, ImageRect.top);
                lane_height = AOI.Height();
                if (lane_height < 12)
                {
                    DeleteLanes(first_lane_of_current_box, lanes_bent);
                    pAltLaneDetector.SetFirstLane(null);
                    pAltLaneDetector.SetActualNoOfLanes(0);
                    return false;
                }
                ln = first_lane_of_current_box;
                lane_counter = 0;
                while (ln != null && lane_counter < lanes_bent)
                {
                    ln.SetLaneHeightTop(this, lane_height);
                    ln = ln.GetNext();
                    lane_counter++;
                }

                if (p_current_box != null)
                {
                    //now move the stretch box
                    CPoint topleft, topright, bottomleft, bottomright, old_topleft, old_topright, old_bottomleft, old_bottomright;
                    // Same sequence of corner moves as AutoPostProcessing; the pairs and their
                    // order act on the same box in turn.
                    p_current_box.GetCornersExt(out old_topleft, out old_bottomleft, out old_topright, out old_bottomright);
                    topleft = first_lane_of_current_box.GetTopLeftHandlePos();
                    bottomleft = first_lane_of_current_box.GetBottomLeftHandlePos();
                    topright = last_lane_of_current_box.GetTopRightHandlePos();
                    bottomright = last_lane_of_current_box.GetBottomRightHandlePos();
                    CRect imageRect = pAltLaneDetector.GetImageRect();
                    topleft.x = System.Math.Max(topleft.x, ImageRect.left);
                    topleft.y = System.Math.Max(topleft.y, imageRect.top);
                    bottomleft.x = System.Math.Max(bottomleft.x, imageRect.left);
                    bottomleft.y = System.Math.Min(bottomleft.y, imageRect.bottom);
                    topright.x = System.Math.Min(topright.x, imageRect.right);
                    topright.y = System.Math.Max(topright.y, imageRect.top);
                    bottomright.x = System.Math.Min(bottomright.x, imageRect.right);
                    bottomright.y = System.Math.Min(bottomright.y, imageRect.bottom);
                    CSize sizeDoc = m_pTiff.GetSize();
                    CRect wind_rect;
                    wind_rect.left = 0;
                    wind_rect.right = sizeDoc.cx;
                    wind_rect.top = 0;
                    wind_rect.bottom = sizeDoc.cy;
                    //move old stretch box to its new place
                    p_current_box.IsBoxGrimaceHandleCloseEnough(old_bottomright, 1.0, wind_rect);
                    p_current_box.MoveStretchBox(bottomleft, 1.0, wind_rect, false, false);
                    p_current_box.IsBoxGrimaceHandleCloseEnough(old_bottomleft, 1.0, wind_rect);
                    p_current_box.MoveStretchBox(bottomright, 1.0, wind_rect, false, false);
                    p_current_box.IsBoxGrimaceHandleCloseEnough(old_topleft, 1.0, wind_rect);
                    p_current_box.MoveStretchBox(topleft, 1.0, wind_rect, false, false);
                    p_current_box.IsBoxGrimaceHandleCloseEnough(old_topright, 1.0, wind_rect);
                    p_current_box.MoveStretchBox(topright, 1.0, wind_rect, false, false);

                }
                m_pSelectedLane = first_lane_of_current_box;

                if ((AOI.bottom != old_bottom) | (AOI.top != old_top))
                {
                    UpdateRfLines();
                    CalculateRfs();
                }

                // Blends the BendLanesAlt regularity confidence with image-based confidence for
                // the run.
                CalcConfUsingImage(first_lane_of_current_box, lanes_bent);

            }
            return create_box_rv;
        }

        /// <summary>
        /// Combines the confidence already on each lane with one computed from the images. For each
        /// channel, the run's maximum background-free profile is the scale, and each lane gets
        /// CalcBackRubber before CalcConfidence. A lower image confidence multiplies the old value;
        /// otherwise the two are averaged with the image weighted twice. Old 0.8 with image 0.5
        /// gives 0.4, and with image 0.9 gives (0.8 + 1.8) / 3 = 0.867. Afterwards CalcBackNone and
        /// DeleteBackground run on every lane in the list, not only on the run.
        /// </summary>
        private void CalcConfUsingImage(Lane pFirstLane, int NoOfLanes)
        {
            // Nothing is done for an empty run.
            if (NoOfLanes < 1 || pFirstLane == null)
                return;

            float[] max_profiles = new float[m_nNumberOfChannels];
            float confidence;
            Lane lp;
            int lp_cnt;

            for (int i = 0; i < m_nNumberOfChannels; i++)
            {
                max_profiles[i] = GetMaxValue(true, pFirstLane, NoOfLanes, i);
            }

            lp = pFirstLane;
            for (lp_cnt = 0; lp != null && lp_cnt < NoOfLanes; lp = lp.GetNext(), lp_cnt++)
            {
                lp.CalcBackRubber();
                confidence = lp.CalcConfidence(m_multiChannelTiff, max_profiles);

                float confFromBlot = lp.GetConfidence();
                if (confidence < confFromBlot)
                    confidence *= confFromBlot;
                else
                    confidence = (confFromBlot + 2 * confidence) / 3;

                lp.SetConfidence(confidence);
            }

            CalcBackNone(true);

            lp = m_lane;
            while (lp != null)
            {
                lp.DeleteBackground();
                lp = lp.GetNext();
            }
        }

        /// <summary>
        /// Applies CalcBackNone to every lane or just to the selected one; with no selection, the
        /// single-lane case does nothing.
        /// </summary>
        private void CalcBackNone(bool all_lanes)
        {
            if (all_lanes)
            {
                for (Lane lp = m_lane; lp != null; lp = lp.GetNext())
                    lp.CalcBackNone();

            }
            else
            {
                if (m_pSelectedLane != null)
                    m_pSelectedLane.CalcBackNone();
            }


        }

        /// <summary>
        /// Returns a rectangle from the origin to the display image's width and height; callers
        /// pass it to CTier and IsLaneInTierRect as the tier area.
        /// </summary>
        private CRect GetTierRectangle(int tier_number)
        {
            CSize image_size = GetSizeOfDisplayImage();
            CRect rv;
            rv.left = 0;
            rv.right = image_size.cx;

            rv.top = 0;
            rv.bottom = image_size.cy;
            return rv;
        }

        /// <summary>
        /// Recomputes Rf values for lanes in one tier, or in all tiers for -1. For each lane in a
        /// tier, it lists every Rf line's value and the point where that line crosses the lane,
        /// then hands both arrays to each channel's MW profile. When MW uses Rf and any lane
        /// reports a recalculation, molecular weights are cleared from all non-standard lanes on
        /// every channel.
        /// </summary>
        public void CalculateRfs(int tier_number = -1)
        {
            CRfLine temp;
            CLaneMolecularWeightAndRf rf_info;
            bool rf_calculated_lanes = false;

            int tiers_count = tier_splitters.GetSize() + 1;
            CRect tier_rect;

            for (int tier_no = 0; tier_no < tiers_count; tier_no++)
            {
                if (tier_number == -1 || tier_number == tier_no)
                {
                    tier_rect = GetTierRectangle(tier_no);
                    CTier caches_iterator = new CTier(m_RFLinesLists, tier_rect);
                    int count = caches_iterator.GetCount();
                    // The arrays are sized once per tier to the tier's line count and refilled for
                    // each lane, with crossing points in the same line order as rf_arrays.
                    int[] nPointLaneInterSection = new int[count];
                    float[] rf_arrays = new float[count];

                    for (Lane lp = m_lane; lp != null; lp = lp.GetNext())
                    {
                        if (lp.IsLaneInTierRect(tier_rect))
                        {
                            int i = 0;
                            caches_iterator.StartLoop();
                            while (!caches_iterator.IsLoopDone())
                            {
                                temp = caches_iterator.GetNext();
                                rf_arrays[i] = temp.GetRf();
                                nPointLaneInterSection[i] = temp.PointCrossesLane(lp);
                                i++;
                            }

                            bool lane_rf_calculated = false;
                            for (int nChannelNum = 0; nChannelNum < GetNumberOfChannels(); nChannelNum++)
                            {
                                //open profile of lane
                                rf_info = lp.GetMWProfile(nChannelNum);
                                //will return false if lane need not be recalculated
                                lane_rf_calculated = rf_info.CalculateNewRf(nPointLaneInterSection, rf_arrays, count);
                            }
                            rf_calculated_lanes |= lane_rf_calculated;
                        }
                    }
                }
            }

            // Standard lanes keep their molecular weights; non-standard lanes lose theirs on every
            // channel.
            if (m_bMWUseRf & rf_calculated_lanes)
            {
                for (int i = 0; i < GetNumberOfChannels(); i++)
                {
                    ClearAllMWFromNonStandardLanes(i);
                }
            }


        }

        /// <summary>
        /// A lane's standard flag is per channel, so a lane can be cleared on one channel and kept
        /// on another.
        /// </summary>
        private void ClearAllMWFromNonStandardLanes(int nChannelNum)
        {
            for (Lane lp = m_lane; lp != null; lp = lp.GetNext())
            {
                if (!lp.GetStandard(nChannelNum))
                {
                    lp.ClearMW(nChannelNum);
                }
            }
        }

        /// <summary>
        /// Rebuilds the pair of Rf lines each tier keeps: one at Rf 0 threaded through every lane's
        /// first pixel, and one at Rf 1 through every last pixel. A first pass deletes any other
        /// lines in the tier. A second pass reuses the tier's first and last lines or creates new
        /// ones, reinitialises them, adds a handle per lane in the tier and recomputes their
        /// points. lanes_in_tier, when given, needs one entry per tier and skips tiers whose entry
        /// is zero; null means every tier. Nothing happens without lanes.
        /// </summary>
        public void UpdateRfLines(int[] lanes_in_tier = null)
        {
            if (no_of_lanes == 0)
                return;

            int tiers_count = tier_splitters.GetSize() + 1;
            CRfLine l1, prev, next;

            CRect tier_rect;

            // Lines other than the first and last of a tier are removed from the shared list,
            // found by identity.
            if (m_RFLinesLists.GetCount() > 0) //should be pairs of parallel lines every tier
            {
                //go through lines disposing of all apart from the first and last in each tier

                for (int i = 0; i < tiers_count; i++)
                {
                    if (lanes_in_tier == null || lanes_in_tier[i] > 0)
                    {
                        tier_rect = GetTierRectangle(i);
                        CTier ct = new CTier(m_RFLinesLists, tier_rect);
                        POSITION<CRfLine> prev_pos;
                        prev = ct.GetFirst();
                        next = ct.GetLast();
                        ct.StartLoop();
                        while (!ct.IsLoopDone())
                        {
                            l1 = ct.GetNext();
                            if (l1 != prev && l1 != next)
                            {
                                prev_pos = m_RFLinesLists.Find(l1, (CRfLine a, CRfLine b) => { return a == b; });
                                m_RFLinesLists.RemoveAt(prev_pos);
                            }
                        }
                    }
                }
            }

            for (int i = 0; i < tiers_count; i++)
            {
                if (lanes_in_tier == null || lanes_in_tier[i] > 0)
                {
                    tier_rect = GetTierRectangle(i);

                    CTier ct = new CTier(m_RFLinesLists, tier_rect);
                    prev = ct.GetFirst();
                    next = ct.GetLast();
                    bool must_add = false; //don't need to add if getting from m_RFLinesLists
                    // A tier with no lines gets a new pair at Rf 0 and 1; these join
                    // m_RFLinesLists only if the tier has lanes, so an empty tier adds nothing.
                    if (prev == null)
                    {
                        prev = new CRfLine();
                        prev.SetRf(0.0f);
                        next = new CRfLine();
                        next.SetRf(1.0f);
                        must_add = true;
                    }
                    // Both lines are reinitialised before the lanes' handles are added to them.
                    prev.Initialize(false);
                    next.Initialize(false);

                    //for each one.. add handles
                    CPoint temp, temp1;
                    bool lanes_found = false;
                    for (Lane lp = m_lane; lp != null; lp = lp.GetNext())
                    {
                        if (lp.IsLaneInTierRect(tier_rect))
                        {
                            temp = lp.GetFirstPixelCoord();
                            temp1 = lp.GetLastPixelCoord();
                            prev.AddNewHandle(temp);
                            next.AddNewHandle(temp1);
                            lanes_found = true;
                        }
                    }

                    // Ends are filled and points computed out to the image's right edge, with
                    // b_rf_use_curve passed to CalculatePoints.
                    if (lanes_found)
                    {
                        //calculate points on beizer etc.
                        int right_x = GetSizeOfDisplayImage().cx;
                        prev.FillInEnds(right_x);
                        next.FillInEnds(right_x);
                        prev.CalculatePoints(b_rf_use_curve, right_x);
                        next.CalculatePoints(b_rf_use_curve, right_x);

                        //add end lines
                        if (must_add)
                        {
                            m_RFLinesLists.AddTail(prev);
                            m_RFLinesLists.AddTail(next);
                        }
                    }//end of checking to see if lanes in tier rect
                }
            }
        }

        /// <summary>
        /// Resets lanes, selection, detectors, boxes in progress, zoom factors and options to their
        /// starting values, and sets the gel index. The lane list head is set to null without
        /// touching the lanes. stretch_boxes, tier_splitters and m_RFLinesLists keep their
        /// contents.
        /// </summary>
        public void Initialize(int nIndex)
        {
            m_pAutoLaneDetector = null;
            m_pAltLaneDetector = null;
            band_diamond_size = -1;
            m_gelIndex = nIndex;
            m_lane = null;
            m_sizeDoc = CSize.sz(1, 1);
            no_of_lanes = 0;
            m_pSelectedLane = null;
            match_pair = null;
            cur_lane_number = 1;
            image_tiff_zoom_factor = 1;
            profile_zoom_factor = 1;
            back_rect.SetRect(0, 0, 0, 0);
            current_ref_lane = null;
            p_auto_temp_box = null;
            p_current_box = null;
            bImageFit = false;
            p_synthetic_ref_lane = null;
            type_of_gel = Gel.Standard;
            detectionMethod = eLaneMethod.NO_DETECTION;
            autoLaneType = eAutoLaneType.LT_NORMAL;
            autoLaneMethod = eAutoLaneMethod.LM_BOTH;
            alfLanes = 0;
            alfInitialGap = 0;
            alfInterLaneGap = 0;
            b_rf_use_curve = true;
            current_splitter = -1;
            m_nSelectedTierForRuler = 0;
            m_UserAOI.SetRect(0, 0, 0, 0);
            matching_type = 0;
            matching_vector = 0;
            matchingStdLane = false;
            bTierMoved = false;
            m_bUsingArtificialMode = false;
            bOldLookup = false;
            m_bMWUseRf = true;
            m_bCalibrateEachChannel = false;
            m_MWCurveType = 2;
            m_bBandNamesEdited = false;
            m_bBandPIDEdited = false;

            m_pTempNormBand = null;
            m_pTempNormLane = null;
            useMedianForProfile = false;
            molecularSizeCalculated = false;

            // One master lane slot, set to null, matching the single tier of an unsplit gel.
            m_RFMasterLanes.SetSize(1);
            m_RFMasterLanes[0] = null;
            m_pCurrentRFLines = null;
        }

        /// <summary>
        /// Removes the selected lane's stretch box. Every lane and temp lane using it is detached,
        /// all its entries leave stretch_boxes, and p_current_box is cleared if it was that box. A
        /// selected lane is required; if the selected lane has no box, the method returns at once.
        /// </summary>
        public void DeleteCurrentStretchBox()
        {
            //remove the stretch box in which the current lane is found
            CStretchBox sbox = m_pSelectedLane.GetStretchBox();
            if (sbox == null)
                return;

            Lane lp;
            for (lp = m_lane; lp != null; lp = lp.GetNext())
            {
                if (lp.GetStretchBox() == sbox)
                {
                    lp.SetStretchBox(null);
                    if (lp.GetTempLane() != null)
                        lp.GetTempLane().SetStretchBox(null);
                }
            }
            POSITION<CStretchBox> pos = null, prev = null;
            // pos keeps the position of the element about to be read while GetNext advances prev,
            // so removing pos does not disturb the walk.
            prev = stretch_boxes.GetHeadPosition();
            while (prev != null)
            {
                pos = prev;
                if (stretch_boxes.GetNext(ref prev) == sbox)
                {
                    stretch_boxes.RemoveAt(pos);
                }
            }
            if (sbox == p_current_box)
                p_current_box = null;

            m_pSelectedLane.SetStretchBox(null);
        }

        /// <summary>
        /// Unlinks the selected lane and repairs everything that depends on lane numbers. The count
        /// drops by one, and a tier left without lanes loses its Rf lines and, if the deleted lane
        /// lay in it, its stretch box. Lanes and stretch boxes numbered above the deleted lane move
        /// down by one, and the selection moves to the head. For example, deleting lane 3 of 1..5
        /// renumbers 4 and 5 to 3 and 4; a box starting at 4 now starts at 3, while one starting at
        /// 3 keeps it. With no selection, nothing changes.
        /// </summary>
        public void DeleteLane()
        {
            if (m_pSelectedLane == null)
                return;

            Lane prev = m_lane;
            Lane tmp;
            CRect is2;
            int i;

            //find the second lane
            if (prev == m_pSelectedLane)
            {
                // Deleting the head moves the head to the second lane, or empties the list and
                // resets the next lane number to 1.
                tmp = prev.GetNext();
                if (tmp != null)
                    m_lane = tmp;
                else
                {
                    m_lane = null;
                    cur_lane_number = 1;
                }
            }
            else
                for (i = 0; i < no_of_lanes; i++)
                {
                    // Otherwise the predecessor is searched for in at most no_of_lanes steps and
                    // linked past the deleted lane.
                    tmp = prev.GetNext();
                    if (tmp == m_pSelectedLane)
                    {
                        Lane after = tmp.GetNext();
                        if (after == null)
                            prev.SetNext(null);
                        else
                            prev.SetNext(after);
                        break;
                    }
                    else
                        prev = prev.GetNext();
                }

            no_of_lanes--;

            if (m_pSelectedLane == match_pair)
                match_pair = null;

            //see if a tier has to be removed 
            //first remove any master lane pointers
            for (int tier = 0; tier < tier_splitters.GetSize() + 1; tier++)
            {
                // The master lane slot of any tier that refers to the deleted lane is cleared.
                if (m_RFMasterLanes[tier] == m_pSelectedLane)
                    m_RFMasterLanes[tier] = null;

                is2 = GetTierRectangle(tier);

                int j = 0;
                for (Lane lp = m_lane; lp != null; lp = lp.GetNext())
                {
                    if (lp.IsLaneInTierRect(is2))
                    {
                        j++;
                    }
                }
                // A tier with no remaining lanes loses all its Rf lines. m_pSelectedLane still
                // refers to the deleted lane here, which DeleteCurrentStretchBox relies on to find
                // the box.
                if (j == 0)
                {
                    CRfLine temp;
                    CTier ct = new CTier(m_RFLinesLists, is2);
                    ct.StartLoop();
                    while (!ct.IsLoopDone())
                    {
                        temp = ct.GetNext();
                        POSITION<CRfLine> pos = m_RFLinesLists.Find(temp, (CRfLine a, CRfLine b) => { return a == b; });
                        m_RFLinesLists.RemoveAt(pos);
                    }

                    if (m_pSelectedLane.IsLaneInTierRect(is2))
                        DeleteCurrentStretchBox();

                }
            }
            // The deleted lane's number is read before the selection moves to the head.
            i = m_pSelectedLane.GetNumber();

            //update all the other numbers and delete the right lane
            m_bNormBandDeleted = false;

            //now for the delete - first change the selected lane  !
            m_pSelectedLane = m_lane;

            // Lanes above the deleted number, and their temp lanes, close the gap with
            // ResetNumber.
            prev = m_lane;
            for (; prev != null; prev = prev.GetNext())
            {
                int lane_number = prev.GetNumber();
                if (lane_number > i)
                {
                    prev.ResetNumber(lane_number - 1);
                    if (prev.GetTempLane() != null)
                        prev.GetTempLane().ResetNumber(lane_number - 1);
                }
            }
            // The next lane number does not go below 1.
            if (cur_lane_number > 1)
                cur_lane_number--;

            POSITION<CStretchBox> s_pos;
            // Boxes starting above the deleted number shift down with their lanes.
            s_pos = stretch_boxes.GetHeadPosition();
            while (s_pos != null)
            {
                CStretchBox this_s;
                this_s = stretch_boxes.GetNext(ref s_pos);
                int s_no;
                s_no = this_s.GetStartNumber();
                if (s_no > i)
                {
                    this_s.SetStartNumber(s_no - 1);
                }
            }
        }

        /// <summary>
        /// Deletes NoOfLanesToDelete consecutive lanes from pFirstLane, or fewer if the list ends,
        /// by selecting each one and calling DeleteLane. The next lane is captured before each
        /// delete because DeleteLane moves the selection to the head. Afterwards the selection is
        /// the head.
        /// </summary>
        public void DeleteLanes(Lane pFirstLane, int NoOfLanesToDelete)
        {
            if (pFirstLane == null || 0 >= NoOfLanesToDelete)
                return;

            for (int i = 0; pFirstLane != null && i < NoOfLanesToDelete; i++)
            {
                m_pSelectedLane = pFirstLane;
                pFirstLane = pFirstLane.GetNext();
                DeleteLane();
            }
        }

        /// <summary>
        /// Clears the bands of one channel on all lanes or on the selected lane, then clears
        /// matches on every lane either way. An out-of-range channel or an empty gel does nothing.
        /// </summary>
        public void ClearBands(int nChannelNum, bool all_lanes)
        {
            if (nChannelNum > -1 && nChannelNum < GetNumberOfChannels())
            {
                if (no_of_lanes == 0)
                    return;

                if (all_lanes)
                {
                    Lane lp;
                    for (lp = m_lane; lp != null; lp = lp.GetNext())
                    {
                        lp.ClearBands(nChannelNum);
                    }
                }
                else
                {
                    m_pSelectedLane.ClearBands(nChannelNum);
                }

                ClearMatches(true);
            }
        }


        /// <summary>
        /// Clears matches per channel on the selected lane or on every lane. In the all-lanes case
        /// the synthetic reference lane is dropped, and so is the current reference lane when it is
        /// that lane. Returns false only for an empty gel.
        /// </summary>
        public bool ClearMatches(bool b_all_lanes)
        {
            if (no_of_lanes == 0)
                return false;

            for (int i = 0; i < GetNumberOfChannels(); i++)
            {
                if (!b_all_lanes)
                {
                    m_pSelectedLane.ClearMatches(i);
                }
                else
                {

                    for (Lane lp = m_lane; lp != null; lp = lp.GetNext())
                    {
                        lp.ClearMatches(i);
                    }

                    if (p_synthetic_ref_lane != null)
                    {
                        if (p_synthetic_ref_lane == current_ref_lane)
                        {
                            current_ref_lane = null;
                        }
                        p_synthetic_ref_lane = null;
                    }

                }

            }

            return true;
        }

        /// <summary>
        /// Largest channel profile maximum over up to NoOfLanes lanes from pFirstLane, with or
        /// without background. It starts at 0, so an empty run or all-negative values give 0.
        /// </summary>
        public float GetMaxValue(bool rem_back, Lane pFirstLane, int NoOfLanes, int nChannelNum)
        {
            float max = 0;
            float temp;
            Lane lp = pFirstLane;
            for (int i = 0; lp != null && i < NoOfLanes; lp = lp.GetNext(), i++)
            {
                temp = (float)lp.GetChannel(nChannelNum).GetMaxProfile(rem_back);
                if (temp > max)
                    max = temp;
            }
            return max;
        }

        /// <summary>
        /// Reverses the whole list in place, so m_lane ends at the old tail. Lane numbers are
        /// unchanged, and a second call restores the original order.
        /// </summary>
        public void ReverseLaneOrder()
        {
            Lane next = null, prev = null;
            for (Lane x = m_lane; x != null; x = next)
            {
                next = x.GetNext();
                x.SetNext(prev);
                prev = x;
                m_lane = x;
            }
        }

        /// <summary>
        /// Deletes lanes from ppStartLane onward, up to NoOfLanes, while they show no bands. It
        /// stops at the first lane where any channel detects a band and returns the number deleted.
        /// For example, three candidates of which the first two are empty return 2, with
        /// ppStartLane moved to the third. Each deleted lane is also removed from p_current_box,
        /// which must be set. Band detection uses the supplied per-channel maxima as scale.
        /// </summary>
        public int DeleteEmptyLanes(ref Lane ppStartLane, int NoOfLanes, float[] pMaxProfiles, float[] pMaxProfilesNoBack)
        {
            if (NoOfLanes < 1)
                return 0;

            int LanesDeleted = 0;
            for (int i = 1; i <= NoOfLanes; i++)
            {
                for (int j = 0; j < m_nNumberOfChannels; j++)
                {
                    CChannelLane cl;
                    cl = ppStartLane.GetChannel(j);
                    cl.m_pBandDetection.DetectPeaks(10, 50, 20, pMaxProfilesNoBack[j], pMaxProfiles[j]);
                    cl.m_pBandDetection.DetectEdges(0, 0, 0, pMaxProfiles[j]);
                    cl.m_pBandDetection.PutPeaksAtMax();
                    cl.MeasureLane();
                    if (cl.m_pBands.GetNumberOfBands() != 0)
                    {
                        return LanesDeleted;
                    }
                }

                m_pSelectedLane = ppStartLane;
                ppStartLane = ppStartLane.GetNext();
                DeleteLane();
                p_current_box.RemoveLane();
                LanesDeleted++;
            }
            return LanesDeleted;
        }

        /// <summary>
        /// Per-channel maxima over the run: with background in pMaxProfiles and without it in
        /// pMaxProfilesNoBack, as DeleteEmptyLanes expects.
        /// </summary>
        public void CreateProfileArrays(Lane pFirstLaneInBox, int nNumOfNewLanes, out float[] pMaxProfiles, out float[] pMaxProfilesNoBack)
        {
            pMaxProfiles = new float[m_nNumberOfChannels];
            pMaxProfilesNoBack = new float[m_nNumberOfChannels];
            for (int i = 0; i < m_nNumberOfChannels; i++)
            {
                pMaxProfiles[i] = GetMaxValue(false, pFirstLaneInBox, nNumOfNewLanes, i);
                pMaxProfilesNoBack[i] = GetMaxValue(true, pFirstLaneInBox, nNumOfNewLanes, i);
            }
        }

        /// <summary>
        /// Pads both edges independently, measuring from each end lane's half-height point and
        /// rounding a gap count up when its fraction exceeds 0.9. With Percent 70 and LaneWidth 40
        /// the pixel width is 28. A right edge of 639 and a last-lane point of 520 give (639 - 520
        /// - 14) / 40 = 2.625, so 2 lanes; a point of 507 gives 118 / 40 = 2.95, so 3. Insertion,
        /// numbering and box updates match AddDummyLanes.
        /// </summary>
        public void AddDummyLanesAlt(CRect ImageRect, int LaneWidth, int Percent, ref Lane ppFirstLane, ref Lane ppLastLane, out int pLanesAddedLeft, out int pLanesAddedRight)
        {
            //add any lane which should exist - but currently do not

            int LaneWidthPixels = (int)((Percent / 100f) * LaneWidth);

            int tmp1R = (ImageRect.right - ppLastLane.GetHalfHeightPoint() - LaneWidthPixels / 2);
            int NoOfLanesToAddRightEnd = tmp1R / LaneWidth;
            if ((tmp1R / (float)LaneWidth) - NoOfLanesToAddRightEnd > 0.9)
                NoOfLanesToAddRightEnd++;

            int tmp2R = (ppFirstLane.GetHalfHeightPoint() - LaneWidthPixels / 2 - ImageRect.left);
            int NoOfLanesToAddLeftEnd = tmp2R / LaneWidth;
            if ((tmp2R / (float)LaneWidth) - NoOfLanesToAddLeftEnd > 0.9)
                NoOfLanesToAddLeftEnd++;

            pLanesAddedRight = 0;
            pLanesAddedLeft = 0;

            for (int i = 0; i < NoOfLanesToAddRightEnd; i++)
            {
                Lane ln = new Lane(m_nNumberOfChannels, ppLastLane.GetNumber() + 1);

                if (ln == null)//not enough memory return failed
                    break;

                //else increase the number of the following lanes
                Lane lp;
                for (lp = ppLastLane.GetNext(); lp != null; lp = lp.GetNext())
                    lp.SetNumber(lp.GetNumber() + 1);

                no_of_lanes++;
                cur_lane_number++;

                ln.SetNext(ppLastLane.GetNext());
                ppLastLane.SetNext(ln);

                ln.SetStretchBox(p_current_box);

                ln.CreateOffsetCopy(ppLastLane, LaneWidth, m_multiChannelTiff[0].GetImageWidth() - 1, 1);

                //now update profile display box
                CPoint endpoint;
                endpoint.y = ppLastLane.GetFirstPixelCoord().x + LaneWidth;
                endpoint.x = ppLastLane.GetFirstPixelCoord().y;
                int height;
                height = ppLastLane.GetLaneHeight();
                p_current_box.AddLane(endpoint, height, false);

                ppLastLane = ln;
                pLanesAddedRight++;
            }

            for (int i = 0; i < NoOfLanesToAddLeftEnd; i++)
            {
                Lane ln = new Lane(m_nNumberOfChannels, ppFirstLane.GetNumber());

                if (ln == null)//not enough memory return failed
                    break;

                //else increase the number of the following lanes
                Lane lp;
                for (lp = ppFirstLane; lp != null; lp = lp.GetNext())
                    lp.SetNumber(lp.GetNumber() + 1);

                no_of_lanes++;
                cur_lane_number++;

                ln.SetNext(ppFirstLane);
                ln.SetStretchBox(p_current_box);
                //and update the previous lane too

                lp = m_lane;
                bool done = false;
                while (lp != null && !done)
                {
                    if (lp.GetNext() == ppFirstLane)
                    {
                        done = true;
                        lp.SetNext(ln);
                    }
                    else
                        lp = lp.GetNext();
                }
                ln.CreateOffsetCopy(ppFirstLane, -LaneWidth, m_multiChannelTiff[0].GetImageWidth() - 1, 1);

                //now update profile display box
                CPoint startpoint;
                startpoint.y = ppFirstLane.GetFirstPixelCoord().x - LaneWidth;
                startpoint.x = ppFirstLane.GetFirstPixelCoord().y;
                int height;
                height = ppFirstLane.GetLaneHeight();
                p_current_box.AddLane(startpoint, height, true);

                if (ppFirstLane == m_lane)
                    m_lane = ln;

                ppFirstLane = ln;
                m_pSelectedLane = ln;
                pLanesAddedLeft++;

            }
        }

        /// <summary>
        /// Same steps as BendLanes for the alternative detector, but a missing detector or
        /// temporary box returns 0 instead of throwing, and FillLaneMatrix takes no lane type.
        /// </summary>
        public int BendLanesAlt(int lane_width, int percent_width, eAutoLaneType LaneType, CAltLaneDetector pAltLaneDetector)
        {
            if (pAltLaneDetector == null || p_auto_temp_box == null)
            {
                return 0;
            }
            int NumberOfLocations = 6;

            int no_stripes = NumberOfLocations + 2;  //plus two to use wider stripes for first and last 
            int no_lanes = p_auto_temp_box.GetNoLanes();
            CPoint topleft, bottomright;
            p_auto_temp_box.GetCorners(out topleft, out bottomright);
            int height = bottomright.y - topleft.y;
            if (!pAltLaneDetector.FillLaneMatrix(no_stripes, 1, topleft.y, height))
            {
                return 0;
            }
            //try to compute best fitting lanes using matrix
            AdjustLanePositions(pAltLaneDetector.GetLaneMatrix(), no_lanes, no_stripes, lane_width, percent_width);

            if (eAutoLaneType.LT_VERTICAL == LaneType)
                pAltLaneDetector.MakeLanesVertical();

            //now want to add lane centres to lane, but also need to get goodness of fit, and combine with regularity to
            //get confidence values
            float[] regularity_array = new float[no_lanes];
            pAltLaneDetector.GetLanesRegularity(regularity_array);

            //need lane  centres as ints,  not double precision
            IntegerMatrix int_lane_centres = new IntegerMatrix(no_lanes, no_stripes);  //lanes along, stripes down
            pAltLaneDetector.GetIntLaneCentres(int_lane_centres, m_multiChannelTiff[0].GetImageWidth());

            CArray<bool> WhichLanesAreStraight = new CArray<bool>();
            pAltLaneDetector.WhichLanesAreStraight(WhichLanesAreStraight);

            CreateAutoLanes(LaneDetect.g_laneDetectPrefs, int_lane_centres, no_lanes, NumberOfLocations, WhichLanesAreStraight);
            stretch_boxes.AddTail(p_auto_temp_box);
            p_current_box = p_auto_temp_box;
            p_current_box.SetTemp(false);
            p_auto_temp_box = null;
            cur_lane_number = no_of_lanes + 1;

            //find first lane of p_current_box
            int first_num_of_current_box = p_current_box.GetStartNumber();
            Lane lane_ptr = m_lane;
            bool found = false;
            while (!found && lane_ptr != null)
            {
                if (lane_ptr.GetNumber() == first_num_of_current_box)
                    found = true;
                else
                    lane_ptr = lane_ptr.GetNext();
            }
            pAltLaneDetector.SetFirstLane(lane_ptr);
            pAltLaneDetector.SetActualNoOfLanes(no_lanes);

            int lp;
            for (lp = 0; lane_ptr != null && lp < no_lanes; lane_ptr = lane_ptr.GetNext(), lp++)
            {
                lane_ptr.SetConfidence(regularity_array[lp]);
            }

            return no_lanes;//no lanes bent
        }

        /// <summary>
        /// Same size rule as AutoCreateStretchBox, without the thin-lane check.
        /// </summary>
        public bool AutoCreateStretchBoxAlt(CRect AOI, int percent_width, int no_of_new_lanes)
        {
            //for automatic lane creation

            bool rv = false;
            if ((AOI.Width() >= 5) && (AOI.Height() >= 12))
            {
                CPoint pos;
                pos.x = AOI.left;
                pos.y = AOI.top;
                CPoint ex;
                ex.x = AOI.right;
                ex.y = AOI.bottom;
                p_auto_temp_box = new CStretchBox();
                rv = p_auto_temp_box.Create(pos, ex, 1.0, no_of_new_lanes, percent_width, cur_lane_number);
            }
            return rv;
        }

        public int GetNumberOfChannels()
        {
            return m_nNumberOfChannels;
        }

        /// <summary>
        /// Builds or re-measures lane profiles from the channel images. 0 handles only the selected
        /// lane, deleting it when it is under 3 pixels in height or width or when no channel could
        /// be analysed. -1, -2 and -3 cover every lane from the head, by re-measuring, by creating,
        /// or by creating unmeasured lanes; any other value analyses that many lanes from the
        /// selected one. Lanes are then sorted by number and, except for -1, Rf lines are updated
        /// for the tiers that gained lanes.
        /// </summary>
        public void OnAnalyse(int number_lanes)
        {
            int i;


            //loop through lanes, and update profiles 

            ClearMatches(true);
            int lanes_to_analyse = number_lanes;
            int tier_count = tier_splitters.GetSize() + 1;
            CRect[] tier_rects = new CRect[tier_count];
            // A creation result of 2 counts the lane in every tier rectangle containing it; these
            // counts later limit UpdateRfLines to those tiers.
            int[] have_to_add_to_tier_array = new int[tier_count];
            for (i = 0; i < tier_count; i++)
            {
                tier_rects[i] = GetTierRectangle(i);
                have_to_add_to_tier_array[i] = 0;
            }
            int analysed_channels_count;
            // In the single-lane case the tier counts stay zero, so the final UpdateRfLines
            // touches no tier.
            if (number_lanes == 0)
            {
                if (m_pSelectedLane.GetLaneHeight() < 3 || m_pSelectedLane.GetLaneWidth() < 3)
                {
                    DeleteLane(); //will delete the selected lane
                }
                else
                {
                    analysed_channels_count = m_pSelectedLane.CreateLaneFromTiff(m_pTiff, m_multiChannelTiff, useMedianForProfile);

                    if (analysed_channels_count == 0)
                    {
                        DeleteLane(); //will delete the selected lane
                    }
                }
            }
            else
            {
                Lane cur_lane;
                int remeasure = 0;
                // For whole-gel modes the count becomes no_of_lanes and the mode is kept in
                // remeasure; an empty gel returns here.
                if (lanes_to_analyse == -1 || lanes_to_analyse == -2 || lanes_to_analyse == -3)
                {
                    if (no_of_lanes == 0)
                        return;
                    number_lanes = no_of_lanes;
                    cur_lane = m_lane;
                    remeasure = lanes_to_analyse;
                }
                else
                {
                    cur_lane = m_pSelectedLane;
                }

                // Only the starting lane is size-checked in multi-lane modes, and a lane under 3
                // pixels throws instead of being deleted.
                if (cur_lane.GetLaneHeight() < 3 || cur_lane.GetLaneWidth() < 3)
                {
                    throw new System.Exception("Lanes are too small,please try again");
                }

                // UpdateFromTempBox runs on each stretch box before any lane is rebuilt.
                POSITION<CStretchBox> s_pos = stretch_boxes.GetHeadPosition();
                while (s_pos != null)
                {
                    CStretchBox this_s = stretch_boxes.GetNext(ref s_pos);
                    this_s.UpdateFromTempBox();
                }
                for (i = 0; i < number_lanes; i++)
                {
                    Port.pushPrefix($"LN{i}");
                    if (remeasure == -1)
                    {
                        analysed_channels_count = cur_lane.RemeasureLaneFromTiff(m_multiChannelTiff, useMedianForProfile);
                    }
                    else if (remeasure == -3)
                    {
                        //if re-measure lanes but dont re-detect the bands.
                        analysed_channels_count = cur_lane.CreateUnmeasuredLanesFromTiff(m_pTiff, m_multiChannelTiff, useMedianForProfile);
                    }
                    else
                    {
                        analysed_channels_count = cur_lane.CreateLaneFromTiff(m_pTiff, m_multiChannelTiff, useMedianForProfile);
                    }

                    // A lane with no analysed channel ends the loop; cur_lane_number is lowered
                    // once for each lane not yet handled, but not below 1.
                    if (analysed_channels_count == 0)
                    {
                        for (int j = i; j < number_lanes; j++)
                        {
                            cur_lane = cur_lane.GetNext();
                            if (cur_lane_number != 1)
                                cur_lane_number--;
                        }
                        break;
                    }

                    if (analysed_channels_count == 2)
                    {
                        for (int j = 0; j < tier_count; j++)
                        {
                            if (cur_lane.IsLaneInTierRect(tier_rects[j]))
                            {
                                have_to_add_to_tier_array[j]++;
                            }
                        }
                    }
                    Port.popPrefix();
                    cur_lane = cur_lane.GetNext();
                }

            }
            // Lanes are relinked in number order before Rf lines are updated.
            SortLanes();


            if (lanes_to_analyse != -1)
            {
                UpdateRfLines(have_to_add_to_tier_array); //works even if just one lane
            }
        }
        /// <summary>
        /// Relinks the list in ascending lane number with an insertion sort over parallel arrays of
        /// numbers and lanes; equal numbers keep their relative order. Lanes 3, 1, 2 become 1, 2,
        /// 3. The arrays have no_of_lanes slots, so the count must match the list length.
        /// </summary>
        public void SortLanes()
        {
            if (no_of_lanes == 0)
                return;

            int[] numbers = new int[no_of_lanes];//for number of lanes detected
            Lane[] lanes = new Lane[no_of_lanes];//store lane pointers here
            int number_of_lanes = 0;
            for (Lane lp = m_lane; lp != null; lp = lp.GetNext())
            {
                numbers[number_of_lanes] = lp.GetNumber();
                lanes[number_of_lanes] = lp;
                number_of_lanes++;
            }

            //using an insertion sort on number array, and recording changes in lane pointers in lanes
            //so basically, taking the insertionsort algorithm and swapping lane pointers and numbers

            for (int i = 1; i < number_of_lanes; i++)
            {

                int temp = numbers[i];
                Lane lane_temp = lanes[i];

                int j = i - 1;
                for (; (j >= 0) && (numbers[j] > temp); j--)
                {
                    numbers[j + 1] = numbers[j];
                    lanes[j + 1] = lanes[j];

                }
                numbers[j + 1] = temp;//put sorted version into array
                lanes[j + 1] = lane_temp;

            }

            m_lane = lanes[0];
            for (int j = 0; j < no_of_lanes - 1; j++)
            {
                lanes[j].SetNext(lanes[j + 1]);
            }
            lanes[no_of_lanes - 1].SetNext(null);
        }

        public void SetAutoLaneMethod(eAutoLaneMethod newMethod)
        {
            autoLaneMethod = newMethod;
        }

        public void SetAutoLaneType(eAutoLaneType newType)
        {
            autoLaneType = newType;
        }

        public void SetLaneDetectionMethod(eLaneMethod newMethod)
        {
            detectionMethod = newMethod;
        }

        /// <summary>
        /// Merges two aligned runs of lanes in the same list, lane by lane from pFirstMatchIn1 and
        /// pFirstMatchIn2: run 1 from the primary detector and run 2 from the alternative one. Each
        /// run 2 lane is unlinked. If its confidence beats its partner's by more than 0.1, it takes
        /// the partner's place, number and stretch box and the partner is dropped; otherwise it is
        /// simply dropped. Either way, one lane leaves per pair. The walk stops at the end of
        /// either run and updates the first and last references.
        /// </summary>
        private void SelectBestLaneByLane(Lane pFirstMatchIn1, Lane pFirstMatchIn2, ref Lane ppFirstLaneIn1, ref Lane ppFirstLaneIn2, ref Lane ppLastLaneIn1, ref Lane ppLastLaneIn2)
        {
            Lane lane_ptr = m_lane;
            Lane pBeforeFirstMatchIn1 = null;
            Lane pBeforeFirstMatchIn2 = null;
            bool found1, found2;
            // Finds the lane before each first match by checking every lane's successor; a match
            // at the head has no predecessor found.
            for (found1 = found2 = false; !(found1 & found2) && lane_ptr != null; lane_ptr = lane_ptr.GetNext())
            {
                if (!found1 && lane_ptr.GetNext() == pFirstMatchIn1)
                {
                    pBeforeFirstMatchIn1 = lane_ptr;
                    found1 = true;
                }

                if (!found2 && lane_ptr.GetNext() == pFirstMatchIn2)
                {
                    pBeforeFirstMatchIn2 = lane_ptr;
                    found2 = true;
                }
            }

            Lane pOldFirstIn1 = pFirstMatchIn1;
            Lane pOldFirstIn2 = pFirstMatchIn2;
            bool done = false;

            Lane pRetLive = ppLastLaneIn1;
            Lane pRetDead = ppLastLaneIn2;

            while (!done)
            {
                Lane pOldNextIn1 = pOldFirstIn1.GetNext();
                Lane pOldNextIn2 = pOldFirstIn2.GetNext();

                // Run 2's predecessor stays the same throughout, because each run 2 lane is
                // removed from behind it.
                pBeforeFirstMatchIn2.SetNext(pOldNextIn2);

                // For example, a run 1 lane at 0.60 and a run 2 lane at 0.75 differ by 0.15, so
                // the run 2 lane is kept; at 0.65 the difference is 0.05 and the run 1 lane stays.
                if (pOldFirstIn2.GetConfidence() - pOldFirstIn1.GetConfidence() > 0.1)
                {
                    //if live has superior confidence, then make it live
                    if (pOldFirstIn1 == m_lane)
                    {
                        //point the lane pointer3 to the dead lane
                        m_lane = pOldFirstIn2;
                    }
                    else
                    {
                        //point the prev one in live to the dead lane
                        pBeforeFirstMatchIn1.SetNext(pOldFirstIn2);
                    }

                    //now dead->next = live->next; dead->number = live->number; dead->pBox=live->pBox
                    pOldFirstIn2.SetNext(pOldFirstIn1.GetNext());
                    // The replacement inherits the lane number and box, so the numbering and box
                    // membership of run 1 are unchanged.
                    pOldFirstIn2.SetNumber(pOldFirstIn1.GetNumber());
                    pOldFirstIn2.SetStretchBox(pOldFirstIn1.GetStretchBox());

                    //change first pointers
                    if (pOldFirstIn1 == ppFirstLaneIn1)
                    {
                        ppFirstLaneIn1 = pOldFirstIn2;
                    }
                    if (pOldFirstIn2 == ppFirstLaneIn2)
                    {
                        ppFirstLaneIn2 = pOldNextIn2;
                    }
                    //set the last pointers
                    if (pOldFirstIn1 == ppLastLaneIn1)
                    {
                        pRetLive = pOldFirstIn2;
                    }
                    // Once run 2's last lane is consumed, its last reference becomes null.
                    if (pOldFirstIn2 == ppLastLaneIn2)
                    {
                        pRetDead = null;
                    }


                    // The kept lane becomes the predecessor for the next pair in run 1.
                    pBeforeFirstMatchIn1 = pOldFirstIn2;
                }
                else
                {
                    //change first ptrs
                    if (pOldFirstIn2 == ppFirstLaneIn2)
                    {
                        ppFirstLaneIn2 = pOldNextIn2;
                    }
                    if (pOldFirstIn2 == ppLastLaneIn2)
                    {
                        pRetDead = null;
                    }

                    pBeforeFirstMatchIn1 = pOldFirstIn1;
                }
                // Every pair removes one lane from the count and from the next lane number.
                no_of_lanes--;
                cur_lane_number--;

                if (pOldFirstIn1 == ppLastLaneIn1 || pOldFirstIn2 == ppLastLaneIn2)
                    done = true;
                else
                {
                    pOldFirstIn1 = pOldNextIn1;
                    pOldFirstIn2 = pOldNextIn2;
                }
            }

            m_pSelectedLane = m_lane;
            ppLastLaneIn1 = pRetLive;
            ppLastLaneIn2 = pRetDead;
        }

        /// <summary>
        /// Adds alternative-detector lanes that lie outside the matched range to the primary run.
        /// LeftOverToLeft lanes from the start of run 2 are relinked in front of run 1, and the
        /// lanes after them are handled as right-hand leftovers. Leftovers whose confidence falls
        /// to a cut-off below run 1's lowest positive confidence are unlinked, and the rest join
        /// run 1's stretch box. Lanes from the new run start to the end of the list are then
        /// renumbered consecutively. Returns how many lanes were added.
        /// </summary>
        private int SelectFromLeftOvers(ref Lane ppFirstLaneIn1, ref Lane ppFirstLaneIn2, ref Lane ppLastLaneIn1, ref Lane ppLastLaneIn2, int LeftOverToLeft, int LeftOverToRight)
        {


            if (0 >= LeftOverToLeft && 0 >= LeftOverToRight)
                return 0;


            int lanes_added = 0;
            Lane lp = m_lane;
            Lane pBeforeFirstLaneIn1 = null;
            // The walk from the head through run 1 and then to run 2 expects run 2 to come after
            // run 1 in the list; it records the lane before each run and the lane after each run's
            // last lane.
            while (lp != ppFirstLaneIn1)
            {
                pBeforeFirstLaneIn1 = lp;
                lp = lp.GetNext();
            }

            while (lp != ppLastLaneIn1)
            {
                lp = lp.GetNext();
            }
            Lane FirstNearEnd1 = lp.GetNext();

            Lane pBeforeFirstLaneIn2 = null;
            while (lp != ppFirstLaneIn2)
            {
                pBeforeFirstLaneIn2 = lp;
                lp = lp.GetNext();
            }
            while (lp != ppLastLaneIn2)
            {
                lp = lp.GetNext();
            }
            Lane FirstNearEnd2 = lp.GetNext();

            // Lowest positive confidence in run 1, starting from 1.0; zero and negative values are
            // ignored.
            double min_conf_value = 1.0;
            double conf_val;
            lp = ppFirstLaneIn1;
            while (lp != FirstNearEnd1)
            {
                conf_val = lp.GetConfidence();
                if (conf_val > 0)
                    min_conf_value = System.Math.Min(min_conf_value, conf_val);
                lp = lp.GetNext();
            }
            int i = 1;
            Lane ret = ppFirstLaneIn1;
            Lane tmp_lane;
            Lane prev;
            lp = ppFirstLaneIn2;
            // The first leftover becomes the new start of run 1, and the last one is linked to run
            // 1's old first lane while run 2's predecessor skips past the moved lanes.
            while (i <= LeftOverToLeft && lp != null)
            {
                tmp_lane = lp.GetNext();
                if (i == 1)
                {
                    if (ppFirstLaneIn1 == m_lane)
                    {
                        m_lane = lp;
                    }
                    else
                    {
                        pBeforeFirstLaneIn1.SetNext(lp);
                    }
                    ret = lp;

                }
                if (i == LeftOverToLeft)
                {
                    lp.SetNext(ppFirstLaneIn1);
                    pBeforeFirstLaneIn2.SetNext(tmp_lane);
                }
                i++;
                lp = tmp_lane;
            }

            // Right-hand leftovers are linked directly after run 1's last lane, and the
            // surrounding links are adjusted when run 2 did not start right after run 1.
            if (lp != null && 0 < LeftOverToRight)
            {
                ppLastLaneIn1.SetNext(lp);

                if (pBeforeFirstLaneIn2 != ppLastLaneIn1)
                {
                    pBeforeFirstLaneIn2.SetNext(FirstNearEnd2);
                    ppLastLaneIn2.SetNext(FirstNearEnd1);
                }
            }
            // The cut-off sits 0.1 below the lowest confidence when that is at least 0.6, and 0.05
            // below otherwise: 0.7 gives 0.6 and 0.5 gives 0.45.
            if (min_conf_value >= 0.6)
                min_conf_value -= 0.1;
            else
                min_conf_value -= 0.05;


            lp = ret;
            prev = pBeforeFirstLaneIn1;
            CStretchBox s_box;
            for (i = 0; i < LeftOverToLeft && lp != null; i++)
            {
                tmp_lane = lp.GetNext();
                // Left leftovers at or below the cut-off are unlinked; the others join run 1's box
                // as left-side lanes and count as added.
                if (lp.GetConfidence() <= min_conf_value)
                {
                    if (lp == m_lane)
                    {
                        m_lane = tmp_lane;
                    }
                    else
                    {
                        prev.SetNext(tmp_lane);
                    }
                    //change one of the begining pointers
                    if (lp == ret)
                    {
                        ret = tmp_lane;
                    }
                    no_of_lanes--;
                    cur_lane_number--;
                }
                else
                {
                    s_box = ppFirstLaneIn1.GetStretchBox();
                    lp.SetStretchBox(s_box);
                    if (s_box != null)
                        s_box.AddLane(lp.GetFirstPixelCoord(), lp.GetLaneHeight(), true);
                    prev = lp;
                    lanes_added++;
                }
                lp = tmp_lane;
            }


            lp = ppLastLaneIn2;
            if (0 < LeftOverToRight)
                prev = lp.GetNext();


            // With the list reversed, GetNext from run 2's last lane walks back toward run 1, so
            // right leftovers are examined from the outside in; the first one kept becomes run 1's
            // last lane.
            ReverseLaneOrder();

            i = 0;
            bool set_last = false;
            for (; i < LeftOverToRight && lp != null; i++)
            {
                tmp_lane = lp.GetNext();
                // Right leftovers strictly below the cut-off are unlinked.
                if (lp.GetConfidence() < min_conf_value)
                {
                    if (lp == m_lane)
                    {
                        m_lane = tmp_lane;
                    }
                    else
                    {
                        prev.SetNext(tmp_lane);
                    }
                    no_of_lanes--;
                    cur_lane_number--;
                }
                else
                {
                    s_box = ppFirstLaneIn1.GetStretchBox();
                    lp.SetStretchBox(s_box);
                    if (s_box != null)
                        s_box.AddLane(lp.GetFirstPixelCoord(), lp.GetLaneHeight(), false);
                    prev = lp;

                    lanes_added++;
                    if (!set_last)
                    {
                        set_last = true;
                        ppLastLaneIn1 = lp;
                    }
                }
                lp = tmp_lane;
            }
            ReverseLaneOrder();


            // Numbers run consecutively from run 1's original first number to the end of the list.
            i = ppFirstLaneIn1.GetNumber();
            lp = ret;
            while (lp != null)
            {
                lp.SetNumber(i++);
                lp = lp.GetNext();
            }
            ppFirstLaneIn1 = ret;
            m_pSelectedLane = m_lane;
            return lanes_added;
        }

        public void SelectBestLaneDetection()
        {


            //although two possible auto-lane detection modes - automatic and alternative, pick the best detection per tier
            void SelectBestOverall(Lane pFirstLaneIn1, int NoOfLanesIn1, Lane pFirstLaneIn2, int NoOfLanesIn2)
            {
                // Keeps whichever run has the higher mean confidence, counting only non-negative
                // values, and removes the other run's lanes and box; a tie keeps run 1. For
                // example, run 1 at 0.7 and 0.5 averages 0.6, while run 2 at 0.8, -1 and 0.6
                // averages 0.7, so run 2 stays. Lanes after the removed ones move down by the
                // removed lane count, the count and next lane number drop by the same amount, and
                // the selection goes to the head.
                Lane lp = pFirstLaneIn1;
                int cnt = 0;
                int lane_no_for_loop_use;
                float confid1 = 0;
                for (lane_no_for_loop_use = 0; lp != null && lane_no_for_loop_use < NoOfLanesIn1; lp = lp.GetNext(), lane_no_for_loop_use++)
                {
                    if (lp.GetConfidence() >= 0)
                    {
                        cnt++;
                        confid1 += lp.GetConfidence();
                    }
                }
                if (cnt != 0)
                    confid1 /= cnt;
                lp = pFirstLaneIn2;
                cnt = 0;
                lane_no_for_loop_use = 0;
                float confid2 = 0;
                for (; lp != null && lane_no_for_loop_use < NoOfLanesIn2; lp = lp.GetNext(), lane_no_for_loop_use++)
                {
                    if (lp.GetConfidence() >= 0)
                    {
                        cnt++;
                        confid2 += lp.GetConfidence();
                    }
                }
                if (cnt != 0)
                    confid2 /= cnt;

                int nNoLanesToDelete;
                Lane pDeleteAfter;
                if (confid2 > confid1)
                {
                    lp = pFirstLaneIn1;
                    nNoLanesToDelete = NoOfLanesIn1;
                    // When run 2 wins, its box start number drops by run 1's lane count to match
                    // the renumbering below.
                    CStretchBox pBox = pFirstLaneIn2.GetStretchBox();
                    if (pBox != null)
                        pBox.SetStartNumber(pFirstLaneIn2.GetNumber() - nNoLanesToDelete);

                    pBox = pFirstLaneIn1.GetStretchBox();
                    if (pBox != null)
                    {
                        POSITION<CStretchBox> pos, prev;
                        pos = stretch_boxes.GetHeadPosition();
                        prev = pos;
                        bool found = false;
                        // prev is set to each position before GetNext advances pos, so it ends
                        // holding the position of the matching box.
                        while (pos != null && !found)
                        {
                            prev = pos;
                            if (stretch_boxes.GetNext(ref pos) == pBox)
                                found = true;
                        }
                        if (found)
                        {
                            stretch_boxes.RemoveAt(prev);
                            if (pBox == p_current_box)
                                p_current_box = null;
                        }
                    }
                }
                else
                {
                    lp = pFirstLaneIn2;
                    nNoLanesToDelete = NoOfLanesIn2;
                    CStretchBox pBox = pFirstLaneIn2.GetStretchBox();
                    if (pBox != null)
                    {
                        POSITION<CStretchBox> pos, prev;
                        pos = stretch_boxes.GetHeadPosition();
                        prev = pos;
                        bool found = false;
                        while (pos != null && !found)
                        {
                            prev = pos;
                            if (stretch_boxes.GetNext(ref pos) == pBox)
                                found = true;
                        }
                        if (found)
                        {
                            stretch_boxes.RemoveAt(prev);
                            if (pBox == p_current_box)
                                p_current_box = null;
                        }
                    }
                }

                // The lane before the losing run is needed to unlink it; no search is made when
                // the run starts at the head.
                pDeleteAfter = null;
                if (lp != m_lane)
                {
                    pDeleteAfter = m_lane;
                    bool bDone = false;
                    while (!bDone && pDeleteAfter != null)
                    {
                        if (pDeleteAfter.GetNext() == lp)
                        {
                            bDone = true;
                        }
                        else
                            pDeleteAfter = pDeleteAfter.GetNext();
                    }
                }
                lane_no_for_loop_use = 0;
                // The first nNoLanesToDelete lanes from the loser's start are unlinked, and every
                // later lane has its number lowered by that count.
                while (lp != null)
                {
                    if (lane_no_for_loop_use < nNoLanesToDelete)
                    {
                        Lane pAfter = lp.GetNext();
                        if (lp == m_lane)
                        {
                            m_lane = pAfter;
                        }
                        else
                        {
                            pDeleteAfter.SetNext(pAfter);
                        }
                        lane_no_for_loop_use++;
                        lp = pAfter;

                    }
                    else
                    {
                        lp.SetNumber(lp.GetNumber() - nNoLanesToDelete);
                        lp = lp.GetNext();
                    }
                }

                no_of_lanes -= nNoLanesToDelete;
                cur_lane_number -= nNoLanesToDelete;
                //delete first lanes, and adjust numbers and pointer
                m_pSelectedLane = m_lane;

            }

            // Nothing is merged unless both detector fields are set; the detection methods here
            // keep them only after a successful run with combining on.
            if (m_pAutoLaneDetector == null || m_pAltLaneDetector == null)
                return;

            int tier_count = tier_splitters.GetSize() + 1;
            for (int tier_no = 0; tier_no < tier_count; tier_no++) //check each tier for extra lanes if using both methods
            {

                Lane lane_of_first_Auto_lane = m_pAutoLaneDetector.GetFirstLane();
                int Num_of_auto_lanes = m_pAutoLaneDetector.GetActualNoOfLanes();
                Lane lane_of_first_Alt_lane = m_pAltLaneDetector.GetFirstLane();
                int Num_of_alt_lanes = m_pAltLaneDetector.GetActualNoOfLanes();
                // Both detectors must have recorded a non-empty run, as post-processing does on
                // success.
                if (lane_of_first_Auto_lane != null && 0 < Num_of_auto_lanes &&
                    lane_of_first_Alt_lane != null && 0 < Num_of_alt_lanes)
                {
                    //first find last lanes to each
                    int first_lane_num_in_auto_detector = lane_of_first_Auto_lane.GetNumber();
                    int first_lane_num_in_alt_detector = lane_of_first_Alt_lane.GetNumber();

                    // Runs are taken to be numbered consecutively from their first lanes, and the
                    // last lane of each is found by number.
                    int last_lane_num_in_auto_detector = first_lane_num_in_auto_detector + Num_of_auto_lanes - 1;
                    int last_lane_num_in_alt_detector = first_lane_num_in_alt_detector + Num_of_alt_lanes - 1;

                    Lane last_lane_of_Auto_lane = lane_of_first_Auto_lane;
                    while (last_lane_of_Auto_lane != null && last_lane_of_Auto_lane.GetNumber() != last_lane_num_in_auto_detector)
                        last_lane_of_Auto_lane = last_lane_of_Auto_lane.GetNext();

                    Lane last_lane_of_Alt_lane = lane_of_first_Alt_lane;
                    while (last_lane_of_Alt_lane != null && last_lane_of_Alt_lane.GetNumber() != last_lane_num_in_alt_detector)
                        last_lane_of_Alt_lane = last_lane_of_Alt_lane.GetNext();

                    //which boxes do they point to?
                    CStretchBox autoBox = lane_of_first_Auto_lane.GetStretchBox();
                    // The boxes are read before lanes are exchanged, since the merge can move
                    // lanes between boxes.
                    CStretchBox altBox = lane_of_first_Alt_lane.GetStretchBox();

                    float auto_lane_width = m_pAutoLaneDetector.GetLaneWidth();
                    float alt_lane_width = m_pAltLaneDetector.GetLaneWidth();

                    // Lane widths whose ratio is under 0.8, such as 30 against 40 giving 0.75,
                    // lead to one whole run being chosen instead of a lane-by-lane merge.
                    if ((System.Math.Min(auto_lane_width, alt_lane_width) / System.Math.Max(auto_lane_width, alt_lane_width)) < 0.8)
                    {
                        //width difference is significant - one dectector is failing to find lanes and uning whole image
                        SelectBestOverall(lane_of_first_Auto_lane, Num_of_auto_lanes, lane_of_first_Alt_lane, Num_of_alt_lanes);
                        continue;
                    }
                    int no_stripes = 6 + 2;

                    //find lane centres for both
                    m_pAutoLaneDetector.UpdateMatrix(lane_of_first_Auto_lane, Num_of_auto_lanes, no_stripes);
                    // Both detectors rebuild their lane matrices from the current lanes over eight
                    // stripes, and refitting yields one position per lane for comparison.
                    m_pAltLaneDetector.UpdateMatrix(lane_of_first_Alt_lane, Num_of_alt_lanes, no_stripes);
                    double[] auto_det_positions = new double[Num_of_auto_lanes];
                    m_pAutoLaneDetector.GetLaneMatrix().RefitCurves(m_multiChannelTiff[0].GetImageHeight(), auto_det_positions);

                    double[] alt_det_positions = new double[Num_of_alt_lanes];
                    m_pAltLaneDetector.GetLaneMatrix().RefitCurves(m_multiChannelTiff[0].GetImageHeight(), alt_det_positions);


                    //find the closest pair of lanes to align the two detections
                    double temp_sum;
                    double min_distance = System.Double.MaxValue;

                    int first_match = 0;
                    int second_match = 0;

                    int i = 0; //auto
                    int j = 0; //alt
                    // Finds the pair of lanes, one per run, with the closest positions; their
                    // indices give the offset between the runs.
                    for (i = 0; i < Num_of_auto_lanes; i++)
                    {
                        for (j = 0; j < Num_of_alt_lanes; j++)
                        {
                            temp_sum = System.Math.Abs(auto_det_positions[i] - alt_det_positions[j]);
                            if (temp_sum < min_distance)
                            {
                                min_distance = temp_sum;
                                first_match = i;//auto lane
                                second_match = j;//alt lane
                            }
                        }
                    }

                    // Whichever run has the later matching index is advanced by the difference, so
                    // both start at aligned lanes. Matches at auto 3 and alt 1 advance the auto
                    // run by 2 and leave the alt run in place.
                    Lane lane_to_match_with_first_lane_of_auto = lane_of_first_Auto_lane;
                    int count = 0;
                    while (lane_to_match_with_first_lane_of_auto != null && count < first_match - second_match)
                    {
                        lane_to_match_with_first_lane_of_auto = lane_to_match_with_first_lane_of_auto.GetNext();
                        count++;
                    }
                    Lane lane_to_match_with_first_lane_of_alt = lane_of_first_Alt_lane;
                    count = 0;
                    while (lane_to_match_with_first_lane_of_alt != null && count < second_match - first_match)
                    {
                        lane_to_match_with_first_lane_of_alt = lane_to_match_with_first_lane_of_alt.GetNext();
                        count++;
                    }

                    // Largest position gap over all aligned pairs. The runs are merged lane by
                    // lane only if it is under a quarter of the auto lane width, for example under
                    // 10 pixels for a 40-pixel lane; otherwise one whole run is chosen.
                    double max_deviation = 0;
                    i = System.Math.Max(0, first_match - second_match);
                    j = System.Math.Max(0, second_match - first_match);
                    for (; i < Num_of_auto_lanes && j < Num_of_alt_lanes; i++, j++)
                    {
                        temp_sum = System.Math.Abs(auto_det_positions[i] - alt_det_positions[j]);
                        max_deviation = System.Math.Max(max_deviation, temp_sum);
                    }
                    if (max_deviation < auto_lane_width / 4)
                    {
                        //allow chosen lanes to survive

                        int extremes_top = System.Math.Min(lane_of_first_Auto_lane.GetTopLeftHandlePos().y, lane_of_first_Alt_lane.GetTopLeftHandlePos().y);
                        // The top and bottom extremes come from the first lane of each run before
                        // merging, and later set the common lane span.
                        int extremes_bottom = System.Math.Max(lane_of_first_Auto_lane.GetBottomRightHandlePos().y, lane_of_first_Alt_lane.GetBottomRightHandlePos().y);
                        //ok, match at beginning of arrays now

                        SelectBestLaneByLane(lane_to_match_with_first_lane_of_auto, lane_to_match_with_first_lane_of_alt, ref lane_of_first_Auto_lane, ref lane_of_first_Alt_lane, ref last_lane_of_Auto_lane, ref last_lane_of_Alt_lane);

                        // Leftover counts: the alt lanes before the aligned start go to the left,
                        // and alt lanes beyond the auto run's length go to the right, each clamped
                        // at zero. With 12 alt lanes, 10 auto lanes and matches at auto 1 and alt
                        // 3, the left count is 2 and the right count is 12 - 10 - 2 = 0.
                        int NoOfLanesAutoLeftOver = second_match - first_match;
                        int NoOfLanesAltLeftOver = Num_of_alt_lanes - Num_of_auto_lanes - NoOfLanesAutoLeftOver;

                        NoOfLanesAutoLeftOver = System.Math.Max(NoOfLanesAutoLeftOver, 0);
                        NoOfLanesAltLeftOver = System.Math.Max(NoOfLanesAltLeftOver, 0);

                        //now do leftovers
                        int LanesAdded = 0;
                        // The alt last reference is reset to the lane that many leftovers from the
                        // remaining alt start, which is where SelectFromLeftOvers expects run 2 to
                        // end.
                        if (0 < NoOfLanesAutoLeftOver || 0 < NoOfLanesAltLeftOver)
                        {
                            last_lane_of_Alt_lane = lane_of_first_Alt_lane;
                            int n = NoOfLanesAutoLeftOver + NoOfLanesAltLeftOver;
                            while (last_lane_of_Alt_lane != null && --n > 0)
                                last_lane_of_Alt_lane = last_lane_of_Alt_lane.GetNext();

                            LanesAdded = SelectFromLeftOvers(ref lane_of_first_Auto_lane, ref lane_of_first_Alt_lane, ref last_lane_of_Auto_lane, ref last_lane_of_Alt_lane, NoOfLanesAutoLeftOver, NoOfLanesAltLeftOver);
                        }

                        //matching lanes in common

                        int number = Num_of_auto_lanes + LanesAdded;
                        // The merged run is the auto lanes plus any leftovers added.
                        Lane tmpL = lane_of_first_Auto_lane;
                        int lane_width = 0;

                        // Every lane of the merged run is widened to the widest lane's width. Each
                        // changed lane is re-analysed on its own through the selection, which is
                        // then restored.
                        for (count = 0; tmpL != null && count < number; tmpL = tmpL.GetNext(), count++)
                        {
                            lane_width = System.Math.Max(lane_width, tmpL.GetLaneWidth());
                        }

                        tmpL = lane_of_first_Auto_lane;
                        count = 0;

                        Lane tmpcLane = m_pSelectedLane;
                        for (; tmpL != null && count < number; tmpL = tmpL.GetNext(), count++)
                        {
                            if (lane_width != tmpL.GetLaneWidth())
                            {
                                tmpL.ApplyWidth(lane_width);
                                m_pSelectedLane = tmpL;
                                OnAnalyse(0);
                            }
                        }
                        m_pSelectedLane = tmpcLane;
                        //equalize the lane length
                        tmpL = lane_of_first_Auto_lane; //reseting 
                        count = 0;
                        // Each lane's top is raised to the shared top extreme and its bottom
                        // lowered to the shared bottom; a top handle at y 60 with the extreme at
                        // 50 adds 10 to the height from the top.
                        while (tmpL != null && count < number)
                        {
                            Port.pushPrefix($"BLS-LN{count}");
                            int LaneHeight1 = tmpL.GetTopLeftHandlePos().y - extremes_top;
                            tmpL.SetLaneHeightTop(this, tmpL.GetLaneHeight() + LaneHeight1);
                            LaneHeight1 = extremes_bottom - tmpL.GetBottomLeftHandlePos().y;
                            tmpL.SetLaneHeight(this, tmpL.GetLaneHeight() + LaneHeight1);
                            tmpL = tmpL.GetNext();
                            count++;
                            Port.popPrefix();
                        }

                        //clear bands for colour
                        int max = 0;
                        // Band extents are measured over the merged run to trim the common span,
                        // and then the bands are cleared.
                        int min = int.MaxValue;
                        tmpL = lane_of_first_Auto_lane;
                        count = 0;
                        for (; tmpL != null && count < number; tmpL = tmpL.GetNext(), count++)
                        {
                            for (int ci = 0; ci < m_nNumberOfChannels; ci++)
                            {
                                CChannelLane cl = tmpL.GetChannel(ci);
                                float max_value = GetMaxValue(false, lane_of_first_Auto_lane, number, ci);
                                float max_value_no_back = GetMaxValue(true, lane_of_first_Auto_lane, number, ci);
                                cl.m_pBandDetection.DetectPeaks(6, 50, 3, max_value_no_back, max_value);
                                cl.m_pBandDetection.DetectEdges(0, 0, 0, max_value);
                                cl.m_pBandDetection.PutPeaksAtMax();
                                cl.MeasureLane();
                                cl.m_pBands.GetHighestAndLowestPoints(ref min, ref max);
                            }
                        }

                        for (int t = 0; t < GetNumberOfChannels(); t++)
                        {
                            ClearBands(t, true);
                        }

                        // Band positions are offsets from the top extreme, and the margin is 3
                        // percent of the full span. With extremes 50 and 450 the margin is 12; a
                        // lowest band at 300 gives a bottom of 362, and a highest band at 20 gives
                        // a top of 58, for a height of 304.
                        max += extremes_top; //convert to gel image coords.
                        int y_diff = (int)(0.03f * (extremes_bottom - extremes_top));
                        max += y_diff;
                        max = System.Math.Min(max, extremes_bottom);
                        int lane_height = max - extremes_top;
                        tmpL = lane_of_first_Auto_lane;
                        count = 0;
                        for (; tmpL != null && count < number; tmpL = tmpL.GetNext(), count++)
                        {
                            tmpL.SetLaneHeight(this, lane_height); //this message will set each channel's length
                        }

                        min += extremes_top; //image coords.
                        min -= y_diff;
                        min = System.Math.Max(min, extremes_top);
                        lane_height = max - min;
                        tmpL = lane_of_first_Auto_lane;
                        count = 0;
                        for (; tmpL != null && count < number; tmpL = tmpL.GetNext(), count++)
                        {
                            tmpL.SetLaneHeightTop(this, lane_height); //this message will set each channel's length
                        }

                        //remove the alt stretchbox

                        if (altBox != null)
                        {
                            // The alt box is searched for from the tail and removed from
                            // stretch_boxes, clearing p_current_box when it was that box.
                            POSITION<CStretchBox> pos;
                            POSITION<CStretchBox> prev;
                            pos = stretch_boxes.GetTailPosition();
                            prev = pos;
                            bool found = false;
                            while (pos != null && !found)
                            {
                                CStretchBox pBox;
                                pBox = stretch_boxes.GetAt(pos);
                                if (pBox == altBox)
                                {
                                    found = true;
                                    stretch_boxes.RemoveAt(pos);
                                    if (pBox == p_current_box)
                                        p_current_box = null;
                                    altBox = null;
                                }
                                else
                                    stretch_boxes.GetPrev(ref pos);
                            }
                        }
                        //move auto stretchbox to enclose new bent lanes

                        if (autoBox != null && m_lane != null)
                        {
                            //find first and last lanes
                            //now move the stretch box
                            CPoint topleft, topright, bottomleft, bottomright, old_topleft, old_topright, old_bottomleft, old_bottomright;
                            // The auto box is moved around the contiguous lanes that carry it,
                            // starting at the first such lane in the list, using the same clamped
                            // corner moves as post-processing.
                            autoBox.GetCornersExt(out old_topleft, out old_bottomleft, out old_topright, out old_bottomright);
                            Lane ln_first = m_lane;
                            while (ln_first.GetStretchBox() != autoBox)
                                ln_first = ln_first.GetNext();
                            Lane ln_last = ln_first;
                            Lane ln_next = ln_last.GetNext();
                            while (ln_next != null)
                            {
                                if (ln_next.GetStretchBox() == autoBox)
                                {
                                    ln_last = ln_next;
                                    ln_next = ln_next.GetNext();
                                }
                                else
                                {
                                    ln_next = null;
                                }
                            }


                            topleft = ln_first.GetTopLeftHandlePos();
                            bottomleft = ln_first.GetBottomLeftHandlePos();
                            topright = ln_last.GetTopRightHandlePos();
                            bottomright = ln_last.GetBottomRightHandlePos();
                            CRect image_rect = m_pAutoLaneDetector.GetImageRect();
                            topleft.x = System.Math.Max(topleft.x, image_rect.left);
                            topleft.y = System.Math.Max(topleft.y, image_rect.top);
                            bottomleft.x = System.Math.Max(bottomleft.x, image_rect.left);
                            bottomleft.y = System.Math.Min(bottomleft.y, image_rect.bottom);
                            topright.x = System.Math.Min(topright.x, image_rect.right);
                            topright.y = System.Math.Max(topright.y, image_rect.top);
                            bottomright.x = System.Math.Min(bottomright.x, image_rect.right);
                            bottomright.y = System.Math.Min(bottomright.y, image_rect.bottom);
                            CSize sizeDoc = m_pTiff.GetSize();
                            CRect wind_rect;
                            wind_rect.left = 0;
                            wind_rect.right = sizeDoc.cx;
                            wind_rect.top = 0;
                            wind_rect.bottom = sizeDoc.cy;
                            //move old stretch box to its new place
                            autoBox.IsBoxGrimaceHandleCloseEnough(old_bottomright, 1.0, wind_rect);
                            autoBox.MoveStretchBox(bottomleft, 1.0, wind_rect, false, false);
                            autoBox.IsBoxGrimaceHandleCloseEnough(old_bottomleft, 1.0, wind_rect);
                            autoBox.MoveStretchBox(bottomright, 1.0, wind_rect, false, false);
                            autoBox.IsBoxGrimaceHandleCloseEnough(old_topleft, 1.0, wind_rect);
                            autoBox.MoveStretchBox(topleft, 1.0, wind_rect, false, false);
                            autoBox.IsBoxGrimaceHandleCloseEnough(old_topright, 1.0, wind_rect);
                            autoBox.MoveStretchBox(topright, 1.0, wind_rect, false, false);

                        }

                    }
                    else
                    {
                        SelectBestOverall(lane_of_first_Auto_lane, Num_of_auto_lanes, lane_of_first_Alt_lane, Num_of_alt_lanes);
                    }

                }
            }
            // Lanes are renumbered tier by tier. Each lane's tier is that of the midpoint of its
            // first and last pixels, and each tier's numbers follow on from all earlier tiers.
            // With four lanes in tier 0 and three in tier 1, tier 0 gets 1 to 4 and tier 1 gets 5
            // to 7.
            CArray<int> count_per_tier = new CArray<int>();
            count_per_tier.SetSize(GetNoTiers()); //do by tier of lane centre
            for (int i = 0; i < count_per_tier.GetSize(); i++)
                count_per_tier[i] = 0;
            Lane lp = m_lane;

            for (lp = m_lane; lp != null; lp = lp.GetNext())
            {
                //find first and last points of lane (uni)
                CPoint top, bottom, centre;
                top = lp.GetFirstPixelCoord();
                bottom = lp.GetLastPixelCoord();
                centre.x = (top.x + bottom.x) / 2;
                centre.y = (top.y + bottom.y) / 2;
                int tier_no = GetTierNoForPoint(centre);
                count_per_tier[tier_no]++; //count_per_tier[0]++ if not multitier.
            }

            //now go through one tier at a time, putting the numbers in order
            lp = m_lane;
            // Numbers are assigned to the next lanes in list order for the tier of the first of
            // them, so the lanes of one tier must sit together in the list; names are cleared as
            // numbers change.
            while (lp != null)
            {
                //find first and last points of lane (uni)
                CPoint top, bottom, centre;
                top = lp.GetFirstPixelCoord();
                bottom = lp.GetLastPixelCoord();
                centre.x = (top.x + bottom.x) / 2;
                centre.y = (top.y + bottom.y) / 2;
                int tier_no = GetTierNoForPoint(centre);
                int first_lane_num_in_tier = 1;
                for (int i = 0; i < tier_no; i++)
                    first_lane_num_in_tier += count_per_tier[i];
                int last_lane_num_in_tier = first_lane_num_in_tier + count_per_tier[tier_no] - 1;
                for (int lane_num = first_lane_num_in_tier; lp != null && lane_num <= last_lane_num_in_tier; lp = lp.GetNext(), lane_num++)
                {
                    lp.SetNumber(lane_num);
                    lp.SetName("");
                }
            }


            // The count is taken from the list itself after the merges, and the next lane number
            // follows it.
            lp = m_lane;
            no_of_lanes = 0;
            for (; lp != null; lp = lp.GetNext())
                no_of_lanes++;


            cur_lane_number = no_of_lanes + 1;
            SortLanes();

            // With lanes sorted, Rf lines and Rf values are rebuilt for every tier.
            m_pSelectedLane = m_lane;
            UpdateRfLines();
            CalculateRfs();

            //correct the stretch box numbers
            if (m_lane != null)
            {
                // Each box's start number becomes the number of the first lane carrying it,
                // detected where consecutive lanes change box; every lane is expected to have a
                // box here.
                lp = m_lane;
                CStretchBox prev_box = lp.GetStretchBox();
                prev_box.SetStartNumber(lp.GetNumber());
                for (; lp != null; lp = lp.GetNext())
                {
                    if (lp.GetStretchBox() != prev_box)
                    {
                        lp.GetStretchBox().SetStartNumber(lp.GetNumber());
                        prev_box = lp.GetStretchBox();
                    }
                }
                prev_box = null;

                //now stretch boxes also in order
                POSITION<CStretchBox> s_pos = stretch_boxes.GetHeadPosition();
                // stretch_boxes is rebuilt in ascending start-number order; List.Sort is not
                // stable, so boxes with equal start numbers may swap.
                System.Collections.Generic.List<CStretchBox> myList = new System.Collections.Generic.List<CStretchBox>();
                while (s_pos != null)
                {
                    prev_box = stretch_boxes.GetNext(ref s_pos);
                    myList.Add(prev_box);
                }
                stretch_boxes.RemoveAll();
                myList.Sort((CStretchBox a, CStretchBox b) => { return a.GetStartNumber() - b.GetStartNumber(); });
                foreach (CStretchBox item in myList)
                {
                    stretch_boxes.AddTail(item);
                }
            }
        }

        private int GetNoTiers()
        {
            return tier_splitters.GetSize() + 1;
        }

        /// <summary>
        /// Returns the index of the first splitter lying below the point, or the last tier when
        /// none does. With splitters 300 and 500, y 250 is tier 0, y 300 is tier 1 and y 600 is
        /// tier 2.
        /// </summary>
        private int GetTierNoForPoint(CPoint point)
        {
            for (int i = 0; i < tier_splitters.GetSize(); i++)
            {
                if (point.y < tier_splitters[i])
                    return i;
            }
            return tier_splitters.GetSize();
        }

        /// <summary>
        /// Every box gets SetAuto with the channel 0 image width.
        /// </summary>
        private void UpdateAutomaticStretchBoxes()
        {
            POSITION<CStretchBox> pos = stretch_boxes.GetHeadPosition();
            while (pos != null)
            {
                stretch_boxes.GetNext(ref pos).SetAuto(m_multiChannelTiff[0].GetImageWidth());
            }
        }


        private void SetInvertNumbers(bool a)
        {
        }

        private bool GetInvertNumbers()
        {
            return false;
        }

        public Lane GetSelect()
        {
            return m_pSelectedLane;
        }

        /// <summary>
        /// Selects the first lane with the given number; an empty list clears the selection, and a
        /// number not found leaves it unchanged.
        /// </summary>
        public void SelectLane(int LaneNum)
        {
            Lane tmpLane = m_lane;

            if (tmpLane == null)
            {
                m_pSelectedLane = null;
                return;
            }

            bool selected = false;

            while (tmpLane != null && !selected)
            {
                if (tmpLane.GetNumber() == LaneNum)
                    selected = true;
                else
                    tmpLane = tmpLane.GetNext();
            }

            if (selected == true)
                m_pSelectedLane = tmpLane;
        }

        /// <summary>
        /// An AOI under 16 pixels in width or height is replaced by the whole image, with right and
        /// bottom set to width - 1 and height - 1, so a 10 by 200 AOI selects everything.
        /// </summary>
        public void SetUserAOI(CALTADEX.f.Recti aoi)
        {
            if (aoi.w < 16 || aoi.h < 16)
            {
                m_UserAOI.SetRect(0, 0, m_pTiff.GetImageWidth() - 1, m_pTiff.GetImageHeight() - 1);
            }
            else
            {
                m_UserAOI.SetRect(aoi.left, aoi.top, aoi.right, aoi.bottom);
            }
        }
    }
}
