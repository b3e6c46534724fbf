/*
 * Selects band regions from the enclosed regions by width, groups them into vertically ordered
 * clusters, and then prunes those clusters by angle and spacing. FindBandsWidth fills m_BandArray
 * and sets a first AOI. ClusterBands then removes wells via RemoveWells and turns bands into
 * one-band clusters, strip by strip of the AOI. It merges them in m_TempClusters, copies the
 * results into the sorted m_BandClusters, and finally merges upper-half clusters with lower-half
 * ones. CheckClusters fits cluster angle against x in m_AngleCurve and drops tilted or mis-spaced
 * clusters; GetXPosition reads that curve, so the spacing methods answer differently before and
 * after it runs. FindBandsWidth has to run before ClusterBands, because RemoveWells and the strip
 * bounds read the AOI it sets.
 */
using System;
using System.Collections.Generic;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// One instance holds the state of every stage in its fields, so the methods are called in
    /// sequence on the same object; ClearBands empties the collections between runs.
    /// </summary>
    internal class CBands
    {
        public CRect GetAOI() { return m_AOI; }
        /// <summary>
        /// Returns the field itself, so callers see any later pruning done by CheckClusters.
        /// </summary>
        public CTypedPtrList<CVerticalCluster> GetClusters() { return m_BandClusters; }
        public eRegionContent GetBandType() { return m_BandType; }

        /// <summary>
        /// Candidate band regions that passed the width filter; RemoveWells deletes entries by
        /// index, and CreateInitialClusters wraps each one in its own cluster.
        /// </summary>
        CTypedPtrArray<CRegion> m_BandArray = new();
        /// <summary>
        /// Result clusters, kept in the order given by HasLowerExtent; every insertion walks the
        /// list to keep that order, the merge steps null slots and strip them afterwards, and the
        /// other steps remove directly.
        /// </summary>
        CTypedPtrList<CVerticalCluster> m_BandClusters = new();
        /// <summary>
        /// Scratch list for the strip being clustered; CreateClusters always empties it,
        /// CreateInitialClusters empties it when m_Regions has a usable first entry, and
        /// ClusterWithoutSeeding merges within it before copying to m_BandClusters.
        /// </summary>
        CTypedPtrList<CVerticalCluster> m_TempClusters = new();
        /// <summary>
        /// Element 0 supplies the image size, and a band's channel index selects the element whose
        /// Canny TIFF GetRegionTiff returns.
        /// </summary>
        List<CEnclosedRegions> m_Regions;
        /// <summary>
        /// NOT_KNOWN until RemoveWells finds more bands of one shade than the other; it stays
        /// unchanged on a tie.
        /// </summary>
        eRegionContent m_BandType;
        /// <summary>
        /// Rebuilt as a union of bounding rects by FindIntermediateAOI or FindAOI; the strips, the
        /// wells guideline and the middle row used for spacing are all measured from it.
        /// </summary>
        CRect m_AOI;

        /// <summary>
        /// Sample pairs of cluster middle x against cluster angle, filled by CheckClusterAngle;
        /// GetXPosition passes its prediction to Math.Tan to correct positions for tilt.
        /// </summary>
        CVCurveFit m_AngleCurve = new();

        public CBands(List<CEnclosedRegions> regions)
        {
            // The list is held by reference, so the caller's later changes to it are seen here.
            m_Regions = regions;
            m_BandType = eRegionContent.NOT_KNOWN;
        }

        public void ClearBands()
        {
            // Only the collections are emptied; m_AOI, m_BandType and the angle curve keep their
            // values.
            m_BandArray.RemoveAll();
            m_BandClusters.RemoveAll();
            m_TempClusters.RemoveAll();
        }

        /// <summary>
        /// Returns false only when m_Regions is empty; with regions present it returns true even
        /// when no band passes, leaving m_BandArray empty and the AOI at the zero rect.
        /// </summary>
        public bool FindBandsWidth()
        {

            if (m_Regions.Count > 0)
            {
                // Earlier candidates are discarded so that repeated calls don't accumulate bands.
                m_BandArray.RemoveAll();
                foreach (var region in m_Regions)
                {
                    if (region != null)
                    {
                        // Thresholds come from each region set's own width histogram, so one set's
                        // limits never filter another set.
                        var hist = new CWidthHist(region);
                        var lo_wth = hist.GetLoThreshold();
                        var hi_wth = hist.GetHiThreshold();

                        for (int j = 0; j < region.GetNoOfRegions(); j++)
                        {
                            var pTempRg = new CRegion(region.GetRegion(j));
                            var width = pTempRg.GetWidth();
                            // Both bounds are exclusive, so a width equal to either threshold is
                            // dropped.
                            if (width > lo_wth && width < hi_wth)
                            {
                                m_BandArray.Add(pTempRg);
                            }
                            else
                            {
                                pTempRg = null;
                            }
                        }
                    }
                }

                // Find a rectangle to fit the bands
                FindIntermediateAOI();

                // The else branch reports -1, which keeps the no-regions case distinct from a run
                // that kept zero bands.
                Port.compareToReference("band-array-count", [m_BandArray.GetSize()], int.Parse);

                return true;
            }
            else
            {
                Port.compareToReference("band-array-count", [-1], int.Parse);
                return false;
            }
        }

        /// <summary>
        /// Spans the candidate bands rather than clusters, so it works before any cluster exists;
        /// RemoveWells and the clustering strips in ClusterBands read the AOI it leaves.
        /// </summary>
        public void FindIntermediateAOI()
        {
            // Resetting first keeps a previous AOI from widening the new one.
            m_AOI = CRect.r(0, 0, 0, 0);

            var size = m_BandArray.GetSize();
            for (int i = 0; i < size; i++)
            {
                var rect = m_BandArray[i].GetBoundingRect();
                m_AOI.UnionRect(m_AOI, rect);
            }
        }

        /// <summary>
        /// Rebuilds the AOI from the cluster bounding rects and returns false when the result is
        /// still the zero rect, for example when m_BandClusters is empty.
        /// </summary>
        public bool FindAOI()
        {
            // Find a rectangle to fit the bands
            m_AOI = CRect.r(0, 0, 0, 0);

            POSITION<CVerticalCluster> pos = m_BandClusters.GetHeadPosition();
            while (pos != null)
            {
                var cluster = m_BandClusters.GetNext(ref pos);
                m_AOI.UnionRect(m_AOI, cluster.GetBoundingRect());
            }

            if (m_AOI == CRect.r(0, 0, 0, 0))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Starts a pass over the original bands: each band whose bounding-rect top lies in strip
        /// this_strip (counted from 1) of no_of_strips equal slices of the AOI height becomes a
        /// one-band cluster in m_TempClusters.
        /// </summary>
        public void CreateInitialClusters(int this_strip, int no_of_strips)
        {
            if (m_Regions.Count > 0)
            {
                var region = m_Regions[0];
                if (region != null)
                {
                    // The list is cleared before the size check, so an empty band array still
                    // leaves it empty.
                    m_TempClusters.RemoveAll();
                    if (m_BandArray.GetSize() < 1)
                    {
                        return;
                    }

                    // Integer slices: AOI top 50, height 403, strip 2 of 4 gives yrange 100, top
                    // 150 and bottom 250, so bands whose top is in the last 3 rows of the AOI fall
                    // in no strip.
                    var yrange = m_AOI.Height() / no_of_strips;
                    var top = m_AOI.top + (this_strip - 1) * yrange;
                    var bottom = top + yrange;

                    // Every cluster is sized from the first region's Canny image, whatever channel
                    // its band came from.
                    var imageDetails = region.GetEdges().GetCanny().GetImageDetails();
                    var width = imageDetails.Width;
                    var height = imageDetails.Height;

                    CVerticalCluster pCluster;
                    POSITION<CVerticalCluster> pos;
                    POSITION<CVerticalCluster> pos0;
                    CVerticalCluster pCluster0;
                    bool bInserted;

                    int size = m_BandArray.GetSize();
                    for (int h = 0; h < size; h++)
                    {
                        pCluster = new CVerticalCluster(width, height, m_BandArray[h]);
                        if (WithinStrip(pCluster, top, bottom))
                        {
                            // Insertion sort: the new cluster goes before the first existing one
                            // it HasLowerExtent against, so clusters that compare equal keep their
                            // arrival order.
                            pos = m_TempClusters.GetHeadPosition(); bInserted = false;
                            while (pos != null && !bInserted)
                            {
                                pos0 = pos;
                                pCluster0 = m_TempClusters.GetNext(ref pos);
                                if (pCluster.HasLowerExtent(pCluster0))
                                {
                                    m_TempClusters.InsertBefore(pos0, pCluster);
                                    bInserted = true;
                                }
                            }
                            // Reached only when no existing cluster qualified, so the new cluster
                            // is appended at the tail.
                            if (pos == null && !bInserted)
                            {
                                m_TempClusters.AddTail(pCluster);
                            }
                        }
                        else
                        {
                            pCluster = null;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Second-pass variant: moves existing clusters whose top lies in the strip out of
        /// m_BandClusters and into the scratch list as new objects, so ClusterWithoutSeeding can
        /// merge them and put the results back.
        /// </summary>
        public void CreateClusters(int this_strip, int no_of_strips)
        {
            m_TempClusters.RemoveAll();
            // Unlike CreateInitialClusters, the scratch list is always cleared here, even when
            // there are no clusters to move.
            if (m_BandClusters.GetCount() < 1)
            {
                return;
            }

            var yrange = m_AOI.Height() / no_of_strips;
            var top = m_AOI.top + (this_strip - 1) * yrange;
            var bottom = top + yrange;

            CVerticalCluster pCluster;
            POSITION<CVerticalCluster> pos;
            POSITION<CVerticalCluster> pos0;
            CVerticalCluster pCluster0;
            bool bInserted;

            var pos1 = m_BandClusters.GetHeadPosition();
            while (pos1 != null)
            {
                // pos2 keeps the current slot because GetNext has already moved pos1 on, which
                // lets RemoveAt drop this cluster without breaking the walk.
                var pos2 = pos1;
                var pCluster1 = m_BandClusters.GetNext(ref pos1);
                pCluster = new CVerticalCluster(pCluster1);
                if (WithinStrip(pCluster, top, bottom))
                {
                    pos = m_TempClusters.GetHeadPosition(); bInserted = false;
                    while (pos != null && !bInserted)
                    {
                        pos0 = pos;
                        pCluster0 = m_TempClusters.GetNext(ref pos);
                        if (pCluster.HasLowerExtent(pCluster0))
                        {
                            m_TempClusters.InsertBefore(pos0, pCluster);
                            bInserted = true;
                        }
                    }
                    if (pos == null && !bInserted)
                    {
                        m_TempClusters.AddTail(pCluster);
                    }
                    // The original's band list is emptied and the original is removed from
                    // m_BandClusters; the object built from it above is the one merged next.
                    pCluster1.GetBands().RemoveAll();
                    m_BandClusters.RemoveAt(pos2);
                    pCluster1 = null;
                }
                else
                {
                    pCluster = null;
                }
            }
        }

        /// <summary> Returns true if it was possible to cluster </summary>
        public bool ClusterBands(out int pBtmOfWells)
        {
            // Runs the whole clustering: remove wells, cluster in four horizontal strips,
            // re-cluster in two halves, merge upper-half with lower-half clusters by position,
            // then check each cluster and drop those with narrow bands. pBtmOfWells gets the row
            // from RemoveWells, or 0 when there are no bands.
            pBtmOfWells = 0;

            // Returns false when there are no bands, for example after FindBandsWidth kept none.
            if (m_BandArray.GetSize() < 1)
            {
                return false;
            }

            // Tidy up
            m_BandClusters.RemoveAll();

            // Tidy up the regions to retain only the bands, and remove the wells
            var nBtmOfWells = RemoveWells();
            // RemoveWells also removes EMPTY bands and sets m_BandType, so every later step works
            // on the pruned array.
            pBtmOfWells = nBtmOfWells;

            // The result here is used only by GetTypicalBandWidth(true) on the next line; the
            // strip passes below rebuild m_TempClusters.
            CreateInitialClusters(1, /*no_of_strips*/ 1);
            var nTypBandWidth = GetTypicalBandWidth(true);

            Port.compareToReference("initial-clusters", CVerticalCluster.clusterDetails(m_TempClusters), float.Parse);

            // Ordinarily this will be a little fewer than the width of a couple of bands
            // On rare occasions it may be too small, so increase it until a reasonable band is obtained
            int range = nTypBandWidth * 7 / 10;
            // Worked example for range: a typical width of 20 gives 20 * 7 / 10 = 14, so
            // ClusterWithoutSeeding tries ranges 0 to 13.
            int no_of_repeats = 4; // repeat clustering with partial overlapping AOIs
            // Each pass builds fresh one-band clusters for strip j of 4 and merges them;
            // m_BandClusters is not cleared between passes, so after the fourth pass it holds
            // clusters from all four strips.
            for (int j = 1; j <= no_of_repeats; j++)
            {
                // Each prefix scopes the report keys of one pass and is paired with popPrefix at
                // the end of the pass.
                Port.pushPrefix($"PASS1-REP{j}");

                CreateInitialClusters(j, no_of_repeats);

                Port.compareToReference("initial", CVerticalCluster.clusterDetails(m_TempClusters), float.Parse);

                ClusterWithoutSeeding(range);

                Port.compareToReference("clustered", CVerticalCluster.clusterDetails(m_BandClusters), float.Parse);

                Port.popPrefix();
            }

            // Cluster again in two halfs, to prevent alignment with band causing merging
            // with the next, or neighbouring, channel
            no_of_repeats = 2;
            // These passes take clusters back out of m_BandClusters by the top of their bounding
            // rect, so a cluster that ended at a quarter boundary can merge with one that started
            // just below it.
            for (int j = 1; j <= no_of_repeats; j++)
            {
                Port.pushPrefix($"PASS2-REP{j}");

                CreateClusters(j, no_of_repeats);

                Port.compareToReference("initial", CVerticalCluster.clusterDetails(m_TempClusters), float.Parse);

                ClusterWithoutSeeding(range);

                Port.compareToReference("clustered", CVerticalCluster.clusterDetails(m_BandClusters), float.Parse);

                Port.popPrefix();
            }

            // The same range that bounded the strip passes bounds the position matching here.
            ClusterWithSeeding(range);

            Port.compareToReference("seededcluster", CVerticalCluster.clusterDetails(m_BandClusters), float.Parse);

            // Check each cluster, Just to remove duplications caused when two bands are
            // much closer together than the width of the others
            var pos1r = m_BandClusters.GetHeadPosition();
            while (pos1r != null)
            {
                var pCluster1r = m_BandClusters.GetNext(ref pos1r);
                // CheckCluster works on each cluster in place; nothing is removed from the list in
                // this loop.
                pCluster1r.CheckCluster();
            }

            Port.compareToReference("checkedclusters", CVerticalCluster.clusterDetails(m_BandClusters), float.Parse);

            // Remove if internal bands are a lot narrower than typical
            #region removal of bands
            var nTypicalBandWidth = GetTypicalBandWidth(false);
            // The typical width is recomputed from m_BandClusters after merging. Walking from the
            // tail with GetPrev lets RemoveAt drop the current slot, since pos2r has already moved
            // to the previous one.
            var pos2r = m_BandClusters.GetTailPosition();
            while (pos2r != null)
            {
                var position = pos2r;
                var pCluster2r = m_BandClusters.GetPrev(ref pos2r);
                if (pCluster2r.CheckBandWidths(nTypicalBandWidth))
                {
                    m_BandClusters.RemoveAt(position);
                }
            }
            #endregion

            Port.compareToReference("final-clusters", CVerticalCluster.clusterDetails(m_BandClusters), float.Parse);

            // Returns true whenever bands existed, even if every cluster was then removed.
            return true;
        }

        /// <summary>
        /// Accepts the bounds in either order and tests only the top of the bounding rect,
        /// half-open: with 150 and 250, a top of 150 is in and 250 is out. A null cluster is out,
        /// which lets loops skip slots nulled during merging.
        /// </summary>
        public bool WithinStrip(CVerticalCluster pCluster, int top, int bottom)
        {
            if (pCluster == null)
            {
                return false;
            }

            var min_range = Math.Min(top, bottom);
            var max_range = Math.Max(top, bottom);

            var pt = pCluster.GetBoundingRect().top;
            if (pt >= min_range && pt < max_range)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary> Assumes that m_BandClusters has been created by CreateInitialClusters </summary>
        public void ClusterWithoutSeeding(int max_range)
        {
            // Works on m_TempClusters. For each range from 0 to max_range - 1 it nulls the earlier
            // cluster of a neighbouring pair whenever CheckForClusterOverlap on the later one
            // returns true, so closer pairs are handled first. It then inserts new objects built
            // from the survivors into m_BandClusters, and m_TempClusters keeps its clusters
            // afterwards.
            var range = 0; /* Start with close bands, then allow more separation */
            CVerticalCluster pCluster = null;
            CVerticalCluster pCluster0 = null;

            for (; range < max_range; range++)
            {
                // First compute the boundaries of each cluster
                var pos = m_TempClusters.GetHeadPosition();
                while (pos != null)
                {
                    pCluster = m_TempClusters.GetNext(ref pos);
                    // Extents are refreshed at every range step because the previous step may have
                    // changed the clusters.
                    pCluster.SetExtents();
                }

                pCluster0 = null; // The first will be discarded
                var pos2 = m_TempClusters.GetHeadPosition();
                POSITION<CVerticalCluster> pos2Prev = null;
                while (pos2 != null)
                {
                    var position2 = pos2;
                    pCluster = m_TempClusters.GetNext(ref pos2);

                    // The previous cluster is null for the first element. After a true result the
                    // previous slot is nulled and the current cluster becomes the next comparison
                    // partner, so the nulled one is not read again in this step.
                    if (pCluster.CheckForClusterOverlap(pCluster0, range, max_range))
                    {
                        if (pos2Prev != null)
                        {
                            // Prev 'cos they come out in reverse order
                            m_TempClusters.SetAt(pos2Prev, null);
                        }
                    }

                    pos2Prev = position2;
                    pCluster0 = pCluster;
                }

                bool bDone = true;

                // Nulls are removed one per scan, restarting from the head each time, until a full
                // scan finds none, so the next range step sees no null slots.
                while (bDone)
                {
                    bool bRemovedOne = false;
                    var pos3 = m_TempClusters.GetHeadPosition();
                    while (pos3 is not null && !bRemovedOne)
                    {
                        var position3 = pos3;
                        pCluster = m_TempClusters.GetNext(ref pos3);
                        if (pCluster == null)
                        {
                            m_TempClusters.RemoveAt(position3);
                            bRemovedOne = true;
                        }
                    }

                    if (!bRemovedOne)
                    {
                        bDone = false;
                    }
                }
            }

            // Add the cluster to the more permanent cluster set and
            // Maintain sorted order
            var pos4 = m_TempClusters.GetHeadPosition();
            // Objects built from the scratch clusters, not the scratch objects themselves, go into
            // m_BandClusters, using the same HasLowerExtent ordering.
            while (pos4 != null)
            {
                var pCluster4 = new CVerticalCluster(m_TempClusters.GetNext(ref pos4));
                var pos5 = m_BandClusters.GetHeadPosition();
                bool bInserted0 = false;
                while (pos5 != null && !bInserted0)
                {
                    var pos50 = pos5;
                    pCluster = m_BandClusters.GetNext(ref pos5);
                    if (pCluster4.HasLowerExtent(pCluster))
                    {
                        m_BandClusters.InsertBefore(pos50, pCluster4);
                        bInserted0 = true;
                    }
                }
                if (pos5 == null && !bInserted0)
                {
                    m_BandClusters.AddTail(pCluster4);
                }
            }
        }

        /// <summary> Assumes that m_BandClusters has been created by ClusterWithoutSeeding </summary>
        public void ClusterWithSeeding(int max_range)
        {
            // Splits the AOI at its middle row: top 100 and bottom 300 give 200. Clusters whose
            // top lies in [100, 200) get a fitted curve, and at each range step each of them is
            // offered the best lower-half cluster, one whose top lies in [200, 300). pTempList
            // holds the same objects as m_BandClusters.
            var top = m_AOI.top;
            var bottom = m_AOI.bottom;
            var middle = (top + bottom) / 2;

            // Create a curve for each cluster in the first half of the strip

            // The first element is the bottom listed lowest on the screen (highest Y value)
            // The last is the top
            var pTempList = new CTypedPtrList<CVerticalCluster>();
            var pos = m_BandClusters.GetHeadPosition();
            while (pos != null)
            {
                var pCluster = m_BandClusters.GetNext(ref pos);
                if (WithinStrip(pCluster, top, middle))
                {
                    // The curve is fitted once per upper-half cluster, before any merging.
                    pCluster.FitCurveToCluster();

                    pTempList.AddTail(pCluster);
                }
            }

            // All clusters are reported, not just the fitted ones.
            Port.compareToReference("seeding-curvesfitted", CVerticalCluster.clusterDetails(m_BandClusters), float.Parse);

            // Iterate through the clusters in the strip in the upper half and compare them to those in the lower half,
            // merging where appropriate
            // Iterate through the ranges
            for (var range = 0; range < max_range; range++)
            {
                pos = pTempList.GetHeadPosition();
                while (pos != null)
                {
                    var pCluster = pTempList.GetNext(ref pos);
                    // Each upper cluster gets at most one merge per range step; a merged lower
                    // cluster's slot is nulled, and WithinStrip skips it for the rest of the step.
                    FindBest(pCluster, middle, bottom, range, max_range);
                }

                bool bDone = true;
                // As in ClusterWithoutSeeding, nulled slots are stripped one per scan before the
                // next range step.
                while (bDone)
                {
                    bool bRemovedOne = false;
                    var pos2 = m_BandClusters.GetHeadPosition();
                    while (pos2 != null && !bRemovedOne)
                    {
                        var position2 = pos2;
                        if (m_BandClusters.GetNext(ref pos2) == null)
                        {
                            m_BandClusters.RemoveAt(position2);
                            bRemovedOne = true;
                        }
                    }

                    if (!bRemovedOne)
                    {
                        bDone = false;
                    }
                }

                Port.pushPrefix($"RNG{range}");
                Port.compareToReference("post", CVerticalCluster.clusterDetails(m_BandClusters), float.Parse);
                Port.popPrefix();
            }
        }

        /// <summary> This routine finds the best matching cluster </summary>
        public void FindBest(CVerticalCluster pCluster, int top, int bottom, int range, int max_range)
        {
            // Among clusters whose top lies in [top, bottom), picks the one whose head band x is
            // closest to pCluster's x at that band's y, but only if strictly closer than range;
            // with range 0 nothing qualifies. Example: with range 3, predicted x 50.5 and head x
            // 52, |-1.5| < 3, so it is chosen and diff becomes -1.5; a later candidate 1.6 away is
            // not.
            double diff = range;
            POSITION<CVerticalCluster> best_pos = null;
            var pos = m_BandClusters.GetHeadPosition();
            while (pos != null)
            {
                var pos0 = pos;
                var pCluster0 = m_BandClusters.GetNext(ref pos);

                if (WithinStrip(pCluster0, top, bottom))
                {
                    var xpos = pCluster0.GetBands().GetHead().GetXPosition();
                    var ypos = pCluster0.GetBands().GetHead().GetYPosition();

                    // The band's y is truncated to int before the prediction.
                    double fXPosition = GetXPosition(pCluster, (int)ypos);

                    if (Math.Abs(fXPosition - xpos) < Math.Abs(diff))
                    {
                        best_pos = pos0;
                        diff = fXPosition - xpos;
                    }
                }
            }

            if (best_pos != null)
            {
                var pCluster1 = m_BandClusters.GetAt(best_pos);

                // CombineClusters receives max_range, not range, and decides whether the merge
                // happens; on true the absorbed cluster's slot is nulled and left for
                // ClusterWithSeeding to strip.
                if (pCluster.CombineClusters(pCluster1, max_range))
                {
                    /* A match found within range, so delete pCluster1 */
                    m_BandClusters.SetAt(best_pos, null);
                }
            }
        }

        public CPoint ImageToScreen(CPoint point, CPoint offset, double zoomFactor)
        {
            // Scales first, then subtracts the offset, truncating toward zero: (10, 20) at zoom
            // 1.5 with offset (3, 4) becomes (15, 30) and then (12, 26).
            point.x = (int)(point.x * zoomFactor);
            point.y = (int)(point.y * zoomFactor);

            point -= offset;
            return point;
        }

        /// <summary> bUseTempClusters defaults to false </summary>
        public int GetTypicalBandWidth(bool bUseTempClusters = false)
        {
            // Gathers every band of every cluster in the chosen list, insertion-sorts them by
            // ascending width and returns the median. Widths 10, 12, 15, 20 give (12 + 15) / 2 =
            // 13 by integer division; an odd count returns the middle width.
            var pBandList = new CTypedPtrList<CRegion>();
            CRegion pBand;
            CVerticalCluster pCluster;
            bool bInserted;

            POSITION<CVerticalCluster> pos;
            if (bUseTempClusters)
            {
                pos = m_TempClusters.GetHeadPosition();
            }
            else
            {
                pos = m_BandClusters.GetHeadPosition();
            }

            while (pos != null)
            {
                if (bUseTempClusters)
                {
                    pCluster = m_TempClusters.GetNext(ref pos);
                }
                else
                {
                    pCluster = m_BandClusters.GetNext(ref pos);
                }

                var pos2 = pCluster.GetBands().GetHeadPosition();
                while (pos2 != null)
                {
                    pBand = pCluster.GetBands().GetNext(ref pos2);

                    var pos3 = pBandList.GetHeadPosition();
                    bInserted = false;
                    while (pos3 != null && !bInserted)
                    {
                        var pos30 = pos3;
                        var pBand3 = pBandList.GetNext(ref pos3);
                        // Strict less-than puts a band after any band of equal width, which does
                        // not change the median.
                        if (pBand.GetWidth() < pBand3.GetWidth())
                        {
                            pBandList.InsertBefore(pos30, pBand);
                            bInserted = true;
                        }
                    }
                    if (pos3 == null && !bInserted)
                    {
                        pBandList.AddTail(pBand);
                    }
                }
            }

            var no = pBandList.GetCount();
            int nTypicalBandWidth;

            if (no % 2 != 0)
            {
                nTypicalBandWidth = pBandList.GetAt(pBandList.FindIndex(no / 2)).GetWidth();
            }
            else
            {
                nTypicalBandWidth = (pBandList.GetAt(pBandList.FindIndex(no / 2 - 1)).GetWidth() + pBandList.GetAt(pBandList.FindIndex(no / 2)).GetWidth()) / 2;
            }

            return nTypicalBandWidth;
        }

        /// <summary>
        /// Angle first, because CheckClusterPosition measures gaps with GetXPosition, which uses
        /// the angle curve fitted there.
        /// </summary>
        public void CheckClusters()
        {
            CheckClusterAngle();
            CheckClusterPosition();
        }

        /// <summary>
        /// Fits cluster angle against cluster middle x for clusters with more than one band. It
        /// then walks the samples from last to first, removing a cluster whose angle magnitude
        /// exceeds 0.8, or whose sample the curve flags as an outlier and lies more than 0.07 from
        /// the prediction. It needs a non-empty m_Regions with a non-null first entry to get the
        /// image width.
        /// </summary>
        public void CheckClusterAngle()
        {
            if (m_Regions.Count > 0)
            {
                var region = m_Regions[0];
                if (region != null)
                {
                    m_AngleCurve.ClearSamplePairs();

                    var pos = m_BandClusters.GetHeadPosition();
                    CVerticalCluster? pCluster = null;
                    CArray<int> nIndex = new();
                    // i tracks the list index of the cluster just read, so nIndex can map each
                    // sample pair back to its cluster.
                    int i = -1;

                    while (pos != null)
                    {
                        pCluster = m_BandClusters.GetNext(ref pos);
                        i++;

                        if (pCluster != null && pCluster.GetBands().GetCount() > 1)
                        {
                            break;
                        }
                    }

                    float fPrev; float fX, fXPlus;
                    double fY;

                    if (pCluster != null)
                    {
                        fPrev = pCluster.GetMiddle();
                        fY = pCluster.GetAngle(m_AOI);
                        m_AngleCurve.AddSamplePair(fPrev, fY, null, false, true);
                        nIndex.Add(i);
                    }
                    else
                    {
                        fPrev = 0;
                    }

                    int nSigma = 1;
                    while (pos != null)
                    {
                        pCluster = m_BandClusters.GetNext(ref pos);
                        i++;
                        if (pCluster.GetBands().GetCount() > 1)
                        {
                            fX = pCluster.GetMiddle();

                            fY = pCluster.GetAngle(m_AOI);

                            // Each sample x stays at least 1 above the one before: with fPrev 100,
                            // middles 100.4, 100.7 and 150 become 101, 102 and 150, and nSigma
                            // resets to 1 at 150.
                            if ((fX - fPrev) < nSigma)
                            {
                                fXPlus = fPrev + nSigma;
                                nSigma++;
                            }
                            else
                            {
                                fXPlus = fX;
                                fPrev = fXPlus;
                                nSigma = 1;
                            }

                            m_AngleCurve.AddSamplePair(fXPlus, fY, null, false, true);
                            nIndex.Add(i);
                        }
                    }

                    var nPairs = m_AngleCurve.GetPairCount();
                    if (nPairs >= 2)
                    {
                        var fChi_sq_per_deg_of_fdm = 0.0;
                        var width = region.GetEdges().GetCanny().GetImageDetails().Width;
                        // The buffer is sized from the first region's image width plus one and is
                        // passed to FitN with that length.
                        double[] fX2Array = new double[width + 1];

                        // Start with least linear assumption
                        if (m_AngleCurve.FitN(3, out fChi_sq_per_deg_of_fdm, fX2Array, width + 1))
                        {
                            // The angle of a row needs to be less than 0.8

                            double prev_y, pred_angle, angle;
                            // Walking j downward keeps the remaining indices valid: nIndex rises
                            // with j, so removing the cluster and sample at j shifts only entries
                            // already handled. GetXPosition passes these angles to Math.Tan, so
                            // the 0.8 limit is in radians.
                            for (int j = nPairs - 1; j >= 0; j--)
                            {
                                // Test the last point
                                m_AngleCurve.GetPairValue(j, out prev_y, out angle);

                                if (Math.Abs(angle) > 0.8)
                                {
                                    var n = nIndex[j];
                                    m_BandClusters.RemoveAt(m_BandClusters.FindIndex(n));
                                    m_AngleCurve.DeleteSamplePair(j);
                                }
                                else if (m_AngleCurve.IsOutlier(j))
                                {
                                    // The prediction is evaluated at the sample's own x, which was
                                    // read into prev_y, and a flagged outlier within 0.07 of it is
                                    // kept.
                                    m_AngleCurve.Predict(out pred_angle, prev_y);
                                    if (Math.Abs(angle - pred_angle) > 0.07)
                                    {
                                        var n = nIndex[j]; m_BandClusters.RemoveAt(m_BandClusters.FindIndex(n)); m_AngleCurve.DeleteSamplePair(j);
                                    }
                                }
                            }

                            // Refit if the last fit is out of date
                            if (m_AngleCurve.IsFitOld())
                            {
                                // The stale fit is refitted only while at least two pairs remain.
                                nPairs = m_AngleCurve.GetPairCount();
                                if (nPairs > 1)
                                {
                                    m_AngleCurve.FitN(3, out fChi_sq_per_deg_of_fdm, fX2Array, width + 1);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary> Returns the row number of the bottom data band (not well) - it is the number of rows to be removed </summary>
        public int RemoveWells()
        {
            // Sorts bands that have a channel into lighter and darker with GetContent over the AOI
            // and treats the smaller group as wells. Wells whose bottom lies above a guideline a
            // quarter of the AOI height below its top are removed: top 40 and height 400 give 140.
            // Returns the deepest removed bottom, or 0 when none is removed; on equal counts
            // nothing is removed as a well.
            int nRows;

            var size = m_BandArray.GetSize();
            if (size > 0)
            {
                // Two sets - one darker, one lighter
                var darkArray = new CArray<int>();
                var lightArray = new CArray<int>();

                // Find if darker or lighter
                for (int j = 0; j < size; j++)
                {
                    var pBand = m_BandArray[j];

                    if (pBand != null)
                    {
                        var nChannel = pBand.GetChannelIndex();
                        // Bands with channel index -1 join neither group, so they are never
                        // removed as wells.
                        if (nChannel > -1)
                        {
                            var pTiff = GetRegionTiff(nChannel);

                            var lighter_content = m_BandArray[j].GetContent(m_AOI, pTiff);
                            switch (lighter_content)
                            {
                                case eRegionContent.LIGHTER: lightArray.Add(j); break;
                                case eRegionContent.DARKER: darkArray.Add(j); break;
                                default: break;
                            }
                        }
                    }
                }

                var dark_size = darkArray.GetSize();
                var light_size = lightArray.GetSize();

                var guideline = m_AOI.top + m_AOI.Height() / 4;
                nRows = 0;

                if (dark_size < light_size)
                {
                    // The wells are dark
                    for (int i = dark_size - 1; i >= 0; i--)
                    {
                        // The wells are at the bottom of the image
                        float bottom = m_BandArray.GetAt(darkArray[i]).GetBoundingRect().bottom;
                        if (bottom < guideline)
                        {
                            nRows = Math.Max(nRows, (int)bottom);
                            // darkArray indices rise with j, so removing from the highest down
                            // keeps the lower indices pointing at the same bands; the same holds
                            // for lightArray below.
                            m_BandArray.RemoveAt(darkArray[i]);
                        }
                    }
                    m_BandType = eRegionContent.LIGHTER;
                }

                // This test is independent of the one above, so with equal counts neither branch
                // runs.
                if (dark_size > light_size)
                {
                    // The wells are light
                    for (int h = light_size - 1; h >= 0; h--)
                    {
                        float bottom = m_BandArray.GetAt(lightArray[h]).GetBoundingRect().bottom;
                        if (bottom < guideline)
                        {
                            nRows = Math.Max(nRows, (int)bottom);
                            m_BandArray.RemoveAt(lightArray[h]);
                        }
                    }
                    m_BandType = eRegionContent.DARKER;
                }

                size = m_BandArray.GetSize();

                // The EMPTY sweep covers every remaining band, including those with channel -1,
                // for which GetRegionTiff returns null and GetContent receives a null TIFF.
                for (int j = size - 1; j >= 0; j--)
                {
                    var channelIdx = m_BandArray[j].GetChannelIndex();
                    var pTiff = GetRegionTiff(channelIdx);

                    var lighter_content = m_BandArray[j].GetContent(m_AOI, pTiff);
                    switch (lighter_content)
                    {
                        case eRegionContent.EMPTY:
                            m_BandArray.RemoveAt(j);
                            break;
                        default:
                            break;
                    }
                }

                return nRows;
            }
            return 0;
        }

        /// <summary> Function returns the spacing of clusters within a group, counting the number of groups
        /// as it does so
        /// This is the Median version </summary>
        public float GetMedianClusterSpacing(out int pNoOfLanes)
        {
            // Takes the signed x difference between neighbouring clusters at the AOI's middle row
            // and finds the median. Gaps of about 2 or 3 medians are split into equal parts, the
            // median is taken again, and the lanes are 1 plus the sum of the rounded gap-to-median
            // ratios. Example: gaps 20, 20, 21, 40 give median 20.5; 40 becomes 20, 20, the new
            // median is 20, and pNoOfLanes is 6.
            if (m_BandClusters.GetCount() < 2)
            {
                // Fewer than two clusters means no gap, so the result is one lane and spacing 0.
                pNoOfLanes = 1; return 0;
            }

            CVerticalCluster pCluster;

            var YMid = m_AOI.CenterPoint().y;

            var pos = m_BandClusters.GetHeadPosition();
            pCluster = m_BandClusters.GetNext(ref pos);

            var fXPos1 = GetXPosition(pCluster, YMid); float fXPos0;
            var spacings = new CList<float>();
            float tmp = 0f;

            bool bInserted;

            while (pos != null)
            {
                pCluster = m_BandClusters.GetNext(ref pos);
                var fXPosition = GetXPosition(pCluster, YMid);
                fXPos0 = fXPosition - fXPos1;
                fXPos1 = fXPosition;

                var pos2 = spacings.GetHeadPosition(); bInserted = false;
                while (pos2 != null && !bInserted)
                {
                    var pos1 = pos2;
                    tmp = spacings.GetNext(ref pos2);
                    if (fXPos0 < tmp)
                    {
                        spacings.InsertBefore(pos1, fXPos0);
                        bInserted = true;
                    }
                }
                if (pos2 == null && !bInserted)
                {
                    spacings.AddTail(fXPos0);
                }
            }

            var no = spacings.GetCount();
            float fMinimumSpacing;
            if (no % 2 != 0)
            {
                fMinimumSpacing = spacings.GetAt(spacings.FindIndex(no / 2));
            }
            else
            {
                fMinimumSpacing = (spacings.GetAt(spacings.FindIndex(no / 2 - 1)) + spacings.GetAt(spacings.FindIndex(no / 2))) / 2f;
            }

            // Divide any large spacings into smaller spacings
            // Remove large ones - affected by tilt more than small spacings
            var posr = spacings.GetTailPosition();
            while (posr != null)
            {
                var position = posr;
                fXPos0 = spacings.GetPrev(ref posr);
                var lanes = (int)((fXPos0 / fMinimumSpacing) + 0.5);
                // The list is ascending and walked from the tail, so the first gap under two
                // medians ends the splitting; gaps of 4 or more medians are left whole.
                if (lanes < 2) break;
                if (lanes <= 3)
                {
                    // All lanes pieces go before the first larger value, which keeps the list
                    // sorted for the second median.
                    fXPos0 = fXPos0 / lanes;
                    spacings.RemoveAt(position);
                    var posr2 = spacings.GetHeadPosition(); bInserted = false;
                    while (posr2 != null && !bInserted)
                    {
                        var posr3 = posr2;
                        var tmp2 = spacings.GetNext(ref posr2);
                        if (fXPos0 < tmp2)
                        {
                            for (int i = 0; i < lanes; i++)
                            {
                                spacings.InsertBefore(posr3, fXPos0);
                            }
                            bInserted = true;
                        }
                    }
                    if (posr2 == null && !bInserted)
                    {
                        for (int j = 0; j < lanes; j++)
                        {
                            spacings.AddTail(fXPos0);
                        }
                    }
                }
            }

            // All large spaces are divided now, so see if we can average some out
            no = spacings.GetCount();
            if (no % 2 != 0)
            {
                fMinimumSpacing = spacings.GetAt(spacings.FindIndex(no / 2));
            }
            else
            {
                fMinimumSpacing = (spacings.GetAt(spacings.FindIndex(no / 2 - 1)) + spacings.GetAt(spacings.FindIndex(no / 2))) / 2f;
            }

            // Counting starts at 1 because n gaps of one median each separate n + 1 lanes.
            pNoOfLanes = 1;
            var posz = spacings.GetHeadPosition();
            while (posz != null)
            {
                fXPos0 = spacings.GetNext(ref posz);
                var lanes = (int)((fXPos0 / fMinimumSpacing) + 0.5);

                pNoOfLanes += lanes;
            }

            return fMinimumSpacing;
        }

        /// <summary> Function returns the spacing of clusters within a group, counting the number of groups
        /// as it does so </summary>
        public float GetModeClusterSpacing(out int pNoOfLanes)
        {
            // Like the median version but with absolute gaps and a histogram. Bins are den wide,
            // den being the mean gap divided by 10 and rounded, and the spacing is the mean of the
            // gaps in the fullest bin, the lowest such bin on a tie. Example: gaps 18, 20, 22, 41
            // have mean 25.25, so den is 3; 18 and 20 share bin 6, giving spacing 19 and lanes 1 +
            // 1 + 1 + 1 + 2 = 6.
            pNoOfLanes = 0;
            var no_of_bands = m_BandClusters.GetCount();
            var no_of_gaps = no_of_bands - 1;
            if (no_of_bands < 2)
            {
                pNoOfLanes = 1;
                return 0;
            }
            CVerticalCluster pCluster;
            int i;

            int ym = m_AOI.CenterPoint().y;

            var pos = m_BandClusters.GetHeadPosition();
            pCluster = m_BandClusters.GetNext(ref pos);
            var fPrevXPos = GetXPosition(pCluster, ym); float fXPos;
            var spaces = new float[no_of_gaps];
            i = 0;
            float max = 0; float sum = 0;
            float fSpace;
            while (pos != null)
            {
                pCluster = m_BandClusters.GetNext(ref pos);
                fXPos = GetXPosition(pCluster, ym);

                fSpace = Math.Abs(fXPos - fPrevXPos);

                spaces[i] = fSpace;
                max = Math.Max(max, fSpace);
                sum += fSpace;
                fPrevXPos = fXPos;
                i++;
            }

            int den = (int)(sum / no_of_gaps / 10f + 0.5);

            // One bin more than max / den, truncated, makes room for the largest gap: 41 / 3 gives
            // 13, so there are 14 bins.
            int no_of_slots = (int)(max / den) + 1;

            int no_of_tot_slots = den * no_of_slots;

            // den2 is no_of_slots / (den * no_of_slots), which is 1 / den, so the bin index is the
            // gap divided by den, truncated.
            float den2 = no_of_slots / (float)no_of_tot_slots;

            int i1, i2;
            var pBinNum = new int[no_of_slots];
            var pBinCnt = new float[no_of_slots];

            i1 = 0;
            while (i1 < no_of_slots)
            {
                pBinNum[i1] = 0;
                pBinCnt[i1] = 0;
                i1++;
            }

            i1 = 0;
            while (i1 < no_of_gaps)
            {
                fSpace = spaces[i1];
                i2 = (int)(fSpace * den2);
                pBinNum[i2]++;

                pBinCnt[i2] += fSpace;
                i1++;
            }

            int count_max = 0;
            int j_max = 0;

            i1 = 0;
            while (i1 < no_of_slots)
            {
                if (pBinNum[i1] > count_max)
                {
                    count_max = pBinNum[i1];
                    j_max = i1;
                }

                i1++;
            }

            var fMinimumSpacing = pBinCnt[j_max] / count_max;

            pNoOfLanes = 1;
            i1 = 0;
            while (i1 < no_of_gaps)
            {
                fSpace = spaces[i1];
                var lanes = (int)((fSpace / fMinimumSpacing) + 0.5);

                pNoOfLanes += lanes;
                i1++;
            }

            return fMinimumSpacing;
        }

        /// <summary>
        /// Returns the cluster's x at row height. A multi-band cluster uses its own prediction when
        /// GetPredictedXCoord succeeds. Otherwise the head band's x is shifted along the tilt from
        /// the angle curve if that fit is valid: x 100, y 50, height 150 and angle 0.01 give about
        /// 101. With no valid fit the head band's x is returned unchanged.
        /// </summary>
        public float GetXPosition(CVerticalCluster pCluster, int height)
        {
            float y;

            // Positions at different Y coordinates should not be compared, unless they are predicted to
            // be at the same y coordinate in image space
            // Only bands without well artefacts can be predicted.

            // Therefore predict the position

            if (pCluster.GetBands().GetCount() > 1 && pCluster.GetPredictedXCoord(out var fPredictedXPos, height))
            {
                return (float)fPredictedXPos;
            }

            var firstBand = pCluster.GetBands().GetHead();

            var x = firstBand.GetXPosition(); y = firstBand.GetYPosition();

            // else the band has wells

            float xdiff = 0;

            // Bands without wells have been predicted. Otherwise use the tilt
            if (m_AngleCurve.IsFitValid())
            {
                double fAngle;
                m_AngleCurve.Predict(out fAngle, x);
                xdiff = (height - y) * (float)Math.Tan(fAngle);
            }
            return x + xdiff;
        }

        /// <summary>
        /// The largest of the clusters' own maximum widths, or 0 when there are no clusters.
        /// </summary>
        public int GetMaxBandWidth()
        {
            var max_width = 0;

            var pos = m_BandClusters.GetHeadPosition();
            while (pos != null)
            {
                var cluster = m_BandClusters.GetNext(ref pos);
                var width = cluster.GetMaxBandWidth();
                max_width = Math.Max(max_width, width);
            }
            return max_width;
        }

        /// <summary>
        /// Walks the clusters from tail to head, comparing each to the later kept one in units of
        /// the mode spacing. A rounded gap under 1 drops one cluster of the pair, and a gap over 3
        /// near either end drops the clusters beyond it. Any removal reruns CheckClusterAngle, and
        /// a removal from the tail side also reruns this method.
        /// </summary>
        public void CheckClusterPosition()
        {
            var no_of_clusters = m_BandClusters.GetCount();
            if (no_of_clusters < 3)
            {
                return;
            }

            var fSpacing = GetModeClusterSpacing(out _);

            float xpos0; float xpos1;
            var pos = m_BandClusters.GetTailPosition();
            var pCluster = m_BandClusters.GetPrev(ref pos);
            xpos1 = GetXPosition(pCluster, m_AOI.CenterPoint().y);

            bool bRepredict = false;
            bool bRemovedSome = false;

            var i = 0;
            while (pos != null)
            {
                pCluster = m_BandClusters.GetPrev(ref pos);
                i++;
                xpos0 = GetXPosition(pCluster, m_AOI.CenterPoint().y);

                // Example with spacing 19: x 300 and 290 give 10 / 19 + 0.5, which truncates to 1,
                // so both are kept; 300 and 295 give 0, so one is removed.
                var gap = (int)((xpos1 - xpos0) / fSpacing + .5);

                // See if the clusters are so close that the gap between them is less than 1
                if (gap < 1)
                {
                    // Remove the one with fewer bands.
                    // If they are the same remove the latter one

                    var last_to_remove = pos;
                    // pos sits one before the current cluster, so stepping it forward once lands
                    // on the current cluster; when the current one is the head, pos is null and
                    // the head position is used instead. pCluster0 is then the current cluster and
                    // pCluster1 the later one.
                    if (last_to_remove != null)
                    {
                        m_BandClusters.GetNext(ref last_to_remove);
                    }
                    else
                    {
                        last_to_remove = m_BandClusters.GetHeadPosition();
                    }

                    var pCluster0 = m_BandClusters.GetNext(ref last_to_remove);
                    var pCluster1 = m_BandClusters.GetAt(last_to_remove);

                    // Removing the current cluster keeps xpos1 at the later one; removing the
                    // later one makes the current cluster the new reference.
                    if (pCluster0.GetBands().GetCount() < pCluster1.GetBands().GetCount())
                    {
                        m_BandClusters.GetPrev(ref last_to_remove);
                        m_BandClusters.RemoveAt(last_to_remove);
                    }
                    else
                    {
                        m_BandClusters.RemoveAt(last_to_remove);
                        xpos1 = xpos0;
                    }

                    no_of_clusters--;
                    i--;
                    bRemovedSome = true;
                }
                else
                {
                    xpos1 = xpos0;
                }

                // Now see if they are very much further apart than is expected
                // This will typically occur at both ends, if all are not visible
                if (gap > 3)
                {
                    // i clusters lie on the tail side of this gap and no_of_clusters - i on the
                    // head side. The smaller side is removed only when it holds fewer than max(2,
                    // n / 10): with 30 clusters the criterion is 3, and a wide gap two clusters
                    // from the head removes those two.
                    var smallest = Math.Min(i, no_of_clusters - i);
                    bool bIterateFromEnd;
                    if (i > no_of_clusters - i)
                    {
                        bIterateFromEnd = true;
                    }
                    else
                    {
                        bIterateFromEnd = false;
                    }

                    var criterion = Math.Max(2, no_of_clusters / 10);
                    if (smallest < criterion)
                    {
                        POSITION<CVerticalCluster> iterator;

                        if (bIterateFromEnd)
                        {
                            iterator = m_BandClusters.GetHeadPosition();
                            for (var j = 0; j < smallest - 1; j++)
                            {
                                m_BandClusters.GetNext(ref iterator);
                            }
                        }
                        else
                        {
                            iterator = m_BandClusters.GetTailPosition();
                        }

                        for (var j = 0; j < smallest; j++)
                        {
                            m_BandClusters.RemoveAt(iterator);
                            m_BandClusters.GetPrev(ref iterator);
                        }

                        if (!bIterateFromEnd)
                        {
                            bRepredict = true;
                        }

                        bRemovedSome = true;

                        // Only the first qualifying wide gap is handled in a walk; the reruns
                        // below handle the rest.
                        break;
                    }
                }
            }

            if (bRemovedSome)
            {
                CheckClusterAngle();
            }

            if (bRepredict)
            {
                CheckClusterPosition();
            }
        }

        /// <summary>
        /// The channel index selects an entry of m_Regions; a negative index, or a null anywhere
        /// along the region, edges and Canny chain, gives null.
        /// </summary>
        public CTiff.CroppedTiff GetRegionTiff(int nChannel)
        {
            if (nChannel >= 0)
            {
                return m_Regions[nChannel]?.GetEdges()?.GetCanny()?.GetTiff();
            }
            else
            {
                return null;
            }
        }
    }
}
