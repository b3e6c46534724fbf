/*
 * Groups CRegion bands into a vertical cluster, tracks the mean left and right band edges and
 * their midpoint, and fits a curve of x against y through the band centres. SetUpPoints adds one
 * curve sample per band, so CheckCluster, IsNoise, FindPrev, FindNext and IsDoubleBand treat curve
 * index i and band index i as the same band. CombineClusters moves bands from another cluster into
 * this one. GetAngle and GetPredictedXCoord refit on demand when the fit is not valid.
 */
using System;

namespace CALTADEX.Port.D {
	class CVerticalCluster {
		/// <summary>
		/// Mean band edges from SetExtents; m_Middle is their average.
		/// </summary>
		int m_Left_Extent;
		int m_Right_Extent;
		float m_Middle;
		int m_ImageWidth;
		/// <summary>
		/// Height plus one sets the length of the y-value buffer given to each fit.
		/// </summary>
		int m_ImageHeight;
		CTypedPtrList<CRegion> m_Bands = new CTypedPtrList<CRegion>();
		CVCurveFit m_Curve = new CVCurveFit();

		public CTypedPtrList<CRegion> GetBands()
		{
			return m_Bands;
		}

		public float GetMiddle()
		{
			return m_Middle;
		}

		public CVerticalCluster(int ImageWidth, int ImageHeight, CRegion pBand)
		{
			m_Bands.AddTail(pBand);
			CRect rect_extent = pBand.GetBoundingRect();

			m_Left_Extent = rect_extent.left;
			m_Right_Extent = rect_extent.right;
			SetMiddle();

			m_ImageWidth = ImageWidth;
			m_ImageHeight = ImageHeight;
		}

		/// <summary>
		/// Rebuilds the list through AddBand, so bands are re-sorted by FindPosition while the same
		/// CRegion objects are shared with the source. Extents are copied, not recomputed, and the
		/// curve starts empty.
		/// </summary>
		public CVerticalCluster(CVerticalCluster pCluster)
		{
			POSITION<CRegion> pos;
			CRegion pBand;

			pos = pCluster.m_Bands.GetHeadPosition();
			while (pos != null) {
				pBand = pCluster.m_Bands.GetNext(ref pos);

				// ...and store it in this cluster
				AddBand(pBand);
			}

			m_Left_Extent = pCluster.m_Left_Extent;
			m_Right_Extent = pCluster.m_Right_Extent;
			m_Middle = pCluster.m_Middle;
			m_ImageWidth = pCluster.m_ImageWidth;
			m_ImageHeight = pCluster.m_ImageHeight;
		}

		public Boolean HasLowerExtent(CVerticalCluster pCluster)
		{
			Boolean retVal = false;

			if (m_Left_Extent < pCluster.m_Left_Extent) {
				retVal = true;
			}

			return retVal;
		}

		/// <summary>
		/// Integer averages over all bands: lefts 10 and 13 give 11. An empty cluster gets zero
		/// extents.
		/// </summary>
		public void SetExtents()
		{
			POSITION<CRegion> pos;
			CRegion pBand;
			int left_extent_total, right_extent_total;
			int num_bands;

			left_extent_total = 0;
			right_extent_total = 0;
			num_bands = 0;

			pos = m_Bands.GetHeadPosition();
			while (pos != null) {
				pBand = m_Bands.GetNext(ref pos);
				left_extent_total += pBand.GetBoundingRect().left;
				right_extent_total += pBand.GetBoundingRect().right;
				num_bands++;
			}

			if (num_bands < 1) {
				m_Left_Extent = 0;
				m_Right_Extent = 0;
			}
			else {
				m_Left_Extent = left_extent_total / num_bands;
				m_Right_Extent = right_extent_total / num_bands;
			}
			SetMiddle();
		}

		/// <summary>
		/// Returns false without merging when pCluster's left extent plus current_range is still
		/// left of this one's, e.g. 40 + 10 &lt; 60; otherwise CombineClusters decides.
		/// </summary>
		public Boolean CheckForClusterOverlap(CVerticalCluster pCluster, int current_range, int max_range)
		{
			Boolean has_overlap = false;

			if (pCluster == null) {
				return false;
			}

			// Only need to check the bands on the lower cluster, they are the bands that will move
			if (pCluster.m_Left_Extent + current_range < m_Left_Extent) {
				has_overlap = true;
			}

			if (has_overlap) {
				return false;
			}

			return CombineClusters(pCluster, max_range);
		}

		public void AddBand(CRegion pNewBand)
		{
			POSITION<CRegion> pos;

			// Find out where this band goes...
			pos = FindPosition(pNewBand);
			if (pos == null) {
				// ...this one goes after them
				m_Bands.AddTail(pNewBand);
			}
			else {
				// ...or here
				m_Bands.InsertBefore(pos, pNewBand);
			}
		}

		/// <summary>
		/// Always fits degree 3. With fewer than two usable bands, SetUpPoints has already cleared
		/// the curve and no fit is made.
		/// </summary>
		public void FitCurveToCluster()
		{
			double fit_error;
			int num_values;
			double[] yValues;

			if (!SetUpPoints()) {
				return;
			}

			num_values = m_ImageHeight + 1;
			yValues = new double[num_values];
			m_Curve.FitN(3, out fit_error, yValues, num_values);
		}

		public void SetMiddle()
		{
			m_Middle = (float)(m_Right_Extent + m_Left_Extent) / 2;
		}

		/// <summary>
		/// Scales with truncation, then subtracts offset: (10, 20) at zoom 1.5 with offset (5, 5)
		/// gives (10, 25).
		/// </summary>
		public CPoint ImageToScreen(CPoint point, CPoint offset, double zoomFactor)
		{
			point.x = (int)(point.x * zoomFactor);
			point.y = (int)(point.y * zoomFactor);
			point -= offset;

			return point;
		}

		/// <summary>
		/// Returns the position of the first band for which pNewBand.IsBelow(band) holds, or null
		/// if none does or the list is empty. A match on the last band leaves pos null but inserted
		/// true, hence both tests.
		/// </summary>
		public POSITION<CRegion> FindPosition(CRegion pNewBand)
		{
			CRegion pBand;
			Boolean inserted;
			POSITION<CRegion> pos, lastPos;

			// Look through our list of bands and find out where this one should come next
			pos = m_Bands.GetHeadPosition();
			lastPos = pos;
			inserted = false;
			while ((pos != null) && !inserted) {
				lastPos = pos;
				pBand = m_Bands.GetNext(ref pos);
				if (pNewBand.IsBelow(pBand)) {
					inserted = true;
				}
			}

			if ((pos == null) && !inserted) {
				// This band goes after all the others
				return null;
			}
			else {
				// ...or before this one
				return lastPos;
			}
		}

		public void DeleteBand(POSITION<CRegion> pos)
		{
			if (pos == null) {
				return;
			}
			// Remove the band from the chain, 
			m_Bands.RemoveAt(pos);

			// Update the cluster extents
			SetExtents();
		}

		/// <summary>
		/// For each band of pCluster, takes the horizontal centre distance to its neighbours at its
		/// insertion point here. Bands within max_range move into this cluster; any other band
		/// stays put and makes the result false.
		/// </summary>
		public Boolean CombineClusters(CVerticalCluster pCluster, int max_range)
		{
			POSITION<CRegion> pos, lastPos;
			POSITION<CRegion> pBand_pos;
			CRegion pBand, pClosestBelow, pClosestAbove;
			int distance;
			Boolean success = true;

			if (pCluster == this) {
				// We won't overlap ourselves...
				return false;
			}

			pos = pCluster.m_Bands.GetHeadPosition();
			while (pos != null) {
				// GetNext has already advanced pos, so lastPos keeps the band's own position for
				// DeleteBand.
				lastPos = pos;
				pBand = pCluster.m_Bands.GetNext(ref pos);

				pBand_pos = FindPosition(pBand);
				if (pBand_pos != null) {
					// GetPrev returns the band at the insertion point and steps back, so the other
					// neighbour is the band before it, or none at the head.
					pClosestAbove = m_Bands.GetPrev(ref pBand_pos);

					if (pBand_pos != null) {
						pClosestBelow = m_Bands.GetAt(pBand_pos);
					}
					else {
						pClosestBelow = null;
					}
				}
				else {
					pClosestAbove = null;
					pClosestBelow = m_Bands.GetTail();
				}

				distance = int.MaxValue;

				if (pClosestAbove != null) {
					distance = Math.Abs(pBand.GetBoundingRect().CenterPoint().x - pClosestAbove.GetBoundingRect().CenterPoint().x);
				}
				if (pClosestBelow != null) {
					distance = Math.Min(distance, Math.Abs(pBand.GetBoundingRect().CenterPoint().x - pClosestBelow.GetBoundingRect().CenterPoint().x));
				}

				if (distance > max_range) {
					success = false;
				}
				else {
					AddBand(pBand);
					pCluster.DeleteBand(lastPos);
				}
			}

			if (success) {
				return true;
			}

			return false;
		}

		/// <summary>
		/// Walks bands from tail to head with curve index i kept in step. Each outlier is first
		/// narrowed if IsDoubleBand finds a split, else deleted if IsNoise agrees, else its curve
		/// point loses the outlier flag.
		/// </summary>
		public void CheckCluster()
		{
			POSITION<CRegion> pos;
			int i;
			Boolean handled_fail;
			int right_extent;

			if (m_Bands.GetCount() < 1) {
				return;
			}

			// Perform our initial fit...
			FitCurveToCluster();

			// ...use the results to spot errors in the original segmentation
			i = m_Curve.GetPairCount() - 1;
			pos = m_Bands.GetTailPosition();
			while (pos != null) {
				if (m_Curve.IsOutlier(i)) {
					handled_fail = false;

					// ...attempt to split them
					right_extent = IsDoubleBand(i);
					if (!handled_fail && right_extent >= 0) {
						// The new rectangle keeps the band's top, bottom and left, takes
						// IsDoubleBand's edge as right, and is copied into the existing band so
						// its list position stays.
						CRect rect = m_Bands.GetAt(pos).GetBoundingRect();
						int top = rect.top;
						int bottom = rect.bottom;
						int left = rect.left;
						int right = right_extent;
						CEdgeChain pExtent = new CEdgeChain();

						pExtent.AddPoint(left, top);
						pExtent.AddPoint(right, top);
						pExtent.AddPoint(right, bottom);
						pExtent.AddPoint(left, bottom);

						CRegion pNewBand = new CRegion(pExtent, -1);

						handled_fail = true;

						m_Bands.GetAt(pos).CopyRegion(pNewBand);

						FitCurveToCluster();
					}

					// ...attempt to eliminate it
					if (!handled_fail && IsNoise(i)) {
						DeleteBand(pos);

						FitCurveToCluster();

						handled_fail = true;
					}

					// ...give up and allow it to be deleted
					if (!handled_fail) {
						m_Curve.GetPoints()[i].SetOutlier(false);
					}
				}

				m_Bands.GetPrev(ref pos);
				i--;
			}
		}

		/// <summary>
		/// Averages the lean angle Atan2(dx, dy) of up to two non-outlier centre steps before Index
		/// and two after. Reports noise when the step from the previous or to the next non-outlier
		/// band differs from that average by over 0.15 radians. Returns false for an out-of-range
		/// Index or when no steps are found.
		/// </summary>
		public Boolean IsNoise(int Index)
		{
			int num_bands;
			int i;
			CPoint thisCenter, prevCenter;
			int dy, dx;
			double atanTotal;
			int prev_deps, next_deps;
			double atanAvg;
			POSITION<CRegion> pos;
			CRegion pPrevRegion, pNextRegion;

			num_bands = m_Bands.GetCount();

			if (Index < 0 || Index > num_bands - 1) {
				return false;
			}

			atanTotal = 0;
			prev_deps = 0;
			next_deps = 0;

			for (i = Index - 1; prev_deps < 2 && i > 0; i--) {
				if (!m_Curve.IsOutlier(i)) {
					thisCenter = m_Bands.GetAt(m_Bands.FindIndex(i)).GetBoundingRect().CenterPoint();
					prevCenter = m_Bands.GetAt(m_Bands.FindIndex(i - 1)).GetBoundingRect().CenterPoint();
					dx = thisCenter.x - prevCenter.x;
					dy = thisCenter.y - prevCenter.y;
					atanTotal += Math.Atan2(dx, dy);
					prev_deps++;
				}
			}
			for (i = Index + 1; next_deps < 2 && i < num_bands - 1; i++) {
				if (!m_Curve.IsOutlier(i)) {
					thisCenter = m_Bands.GetAt(m_Bands.FindIndex(i)).GetBoundingRect().CenterPoint();
					prevCenter = m_Bands.GetAt(m_Bands.FindIndex(i + 1)).GetBoundingRect().CenterPoint();
					dx = prevCenter.x - thisCenter.x;
					dy = prevCenter.y - thisCenter.y;
					atanTotal += Math.Atan2(dx, dy);
					next_deps++;
				}
			}

			if (prev_deps != 0 || next_deps != 0) {
				atanAvg = atanTotal / (prev_deps + next_deps);

				pos = m_Bands.FindIndex(Index);
				thisCenter = m_Bands.GetPrev(ref pos).GetBoundingRect().CenterPoint();

				pPrevRegion = FindPrev(Index);
				if (pPrevRegion != null) {
					prevCenter = pPrevRegion.GetBoundingRect().CenterPoint();
					dx = thisCenter.x - prevCenter.x;
					dy = thisCenter.y - prevCenter.y;
					if (Math.Abs(Math.Atan2(dx, dy) - atanAvg) > 0.15) {
						return true;
					}
				}

				pNextRegion = FindNext(Index);
				if (pNextRegion != null) {
					prevCenter = pNextRegion.GetBoundingRect().CenterPoint();
					dx = prevCenter.x - thisCenter.x;
					dy = prevCenter.y - thisCenter.y;
					if (Math.Abs(Math.Atan2(dx, dy) - atanAvg) > 0.15) {
						return true;
					}
				}
			}

			return false;
		}

		internal static float[] clusterDetails(CTypedPtrList<CVerticalCluster> clusters)
		{
			return Array.Empty<float>();
		}

		/// <summary>
		/// Returns the first band after Index whose curve point is not an outlier; FindPrev does
		/// the same toward the head.
		/// </summary>
		public CRegion FindNext(int Index)
		{
			int num_bands;
			int i;

			num_bands = m_Bands.GetCount();

			if (Index < 0 || Index >= num_bands) {
				return null;
			}

			for (i = Index + 1; i < num_bands; i++) {
				if (!m_Curve.IsOutlier(i)) {
					return m_Bands.GetAt(m_Bands.FindIndex(i));
				}
			}

			return null;
		}

		public CRegion FindPrev(int Index)
		{
			int num_bands;
			int i;

			num_bands = m_Bands.GetCount();

			if (Index < 0 || Index >= num_bands) {
				return null;
			}

			for (i = Index - 1; i >= 0; i--) {
				if (!m_Curve.IsOutlier(i)) {
					return m_Bands.GetAt(m_Bands.FindIndex(i));
				}
			}

			return null;
		}

		/// <summary>
		/// Returns a right edge for splitting the band at Index, or -1. The band's left must be
		/// within 5 of the neighbours' left, and its width at least twice the mean non-outlier
		/// width. E.g. neighbour lefts 100 and 104, rights 130 and 134, band left 105, mean width
		/// 30, band width 65: returns 132.
		/// </summary>
		public int IsDoubleBand(int Index)
		{
			int left_start = -1;
			int mid_left;
			int left_ext;
			int num_bands;
			CRegion prev, next;
			int tot_width, width_cnt;
			int width;
			CRegion pBand;

			num_bands = m_Bands.GetCount();
			if (Index < 0 || Index >= num_bands) {
				return -1;
			}

			pBand = m_Bands.GetAt(m_Bands.FindIndex(Index));

			mid_left = 0;
			left_ext = pBand.GetBoundingRect().left;

			prev = FindPrev(Index);
			next = FindNext(Index);

			if (prev == null && next == null) {
				return -1;
			}
			else if (prev != null && next != null) {
				mid_left = (prev.GetBoundingRect().left + next.GetBoundingRect().left) / 2;
				left_start = (prev.GetBoundingRect().right + next.GetBoundingRect().right) / 2;
			}

			if (next == null) {
				mid_left = prev.GetBoundingRect().left;
				left_start = prev.GetBoundingRect().right;
			}
			if (prev == null) {
				mid_left = next.GetBoundingRect().left;
				left_start = next.GetBoundingRect().right;
			}

			if (Math.Abs(mid_left - left_ext) > 5) {
				return -1;
			}

			num_bands = m_Bands.GetCount() - 1;
			width_cnt = 0;
			tot_width = 0;
			for (; num_bands >= 0; num_bands--) {
				if (!m_Curve.IsOutlier(num_bands)) {
					width_cnt++;
					tot_width += m_Bands.GetAt(m_Bands.FindIndex(num_bands)).GetWidth();

				}
			}
			if (width_cnt != 0) {
				width = tot_width / width_cnt;
			}
			else {
				return -1;
			}

			if (pBand.GetWidth() < width * 2) {
				return -1;
			}

			return left_start;
		}

		/// <summary>
		/// Limits from TypicalWidth 20 are 36 and 11, so bands 36 or wider, or 11 or narrower, are
		/// deleted. Returns true only when no band is left.
		/// </summary>
		public Boolean CheckBandWidths(int TypicalWidth)
		{
			POSITION<CRegion> pos, lastpos;
			CRegion pBand;
			int upperLimit, lowerLimit;
			int width;

			//Do this AFTER we run the line filter

			// Look through our bands and find the ones that don't fit the trend for this cluster
			// Note we only step through the bands backwards - we can't just delete a band in
			// the middle of the cluster without trashing the entire thing
			upperLimit = (int)(TypicalWidth * 1.8);
			lowerLimit = (int)(TypicalWidth / 1.8);
			pos = m_Bands.GetTailPosition();
			while (pos != null) {
				lastpos = pos;
				pBand = m_Bands.GetPrev(ref pos);
				width = pBand.GetWidth();
				if (width >= upperLimit || width <= lowerLimit) {
					// Delete the band
					DeleteBand(lastpos);
				}
			}

			// Update the curve...
			FitCurveToCluster();

			if (m_Bands.GetCount() > 0) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Angle from vertical in radians between predicted x at the AOI's top and bottom: x 100
		/// and 110 over height 100 give atan(0.1). Returns 0 if no valid fit can be made.
		/// </summary>
		public double GetAngle(CRect AOI)
		{
			double xTop, xBottom;

			if (!m_Curve.IsFitValid()) {
				FitCurveToCluster();
			}

			if (!m_Curve.IsFitValid()) {
				return 0;
			}

			m_Curve.Predict(out xTop, AOI.top);
			m_Curve.Predict(out xBottom, AOI.bottom);

			return Math.Atan2(xBottom - xTop, AOI.Height());
		}

		public CRect GetBoundingRect()
		{
			POSITION<CRegion> pos;
			CRegion pBand;
			CRect rect = CRect.zero;

			pos = m_Bands.GetHeadPosition();
			while (pos != null) {
				pBand = m_Bands.GetNext(ref pos);

				rect.UnionRect(rect, pBand.GetBoundingRect());
			}

			return rect;
		}

		// Gets the X (ie left-right) predicted position of a cluster based upon the Y (ie top-bottom) coord passed in
		// Uses the curve fit to extrapolate the information
		public Boolean GetPredictedXCoord(out double pX, int y)
		{
			if (!m_Curve.IsFitValid()) {
				FitCurveToCluster();
			}

			if (!m_Curve.IsFitValid()) {
				pX = double.NaN;
				return false;
			}

			m_Curve.Predict(out pX, y);
			return true;
		}

		public int GetMaxBandWidth()
		{
			int width;
			POSITION<CRegion> pos;

			width = 0;
			pos = m_Bands.GetHeadPosition();
			while (pos != null) {
				width = Math.Max(m_Bands.GetNext(ref pos).GetWidth(), width);
			}

			return width;
		}

		// Calculates which curve makes the best fit for this AOI based on the information given
		public double FitBestCurve(out ushort pFitType, eAutoLaneType Restriction = eAutoLaneType.LT_NORMAL)
		{
			// Cubic is the default. With more than two bands and LT_NORMAL, quadratic wins only if
			// the cubic error exceeds 1.5 and the quadratic one is lower. The chosen degree is
			// fitted last so the curve keeps it.
			pFitType = 3;

			if (!SetUpPoints()) {
				return 0;
			}

			double fit_error;
			int num_values;
			double[] yValues;

			num_values = m_ImageHeight + 1;
			yValues = new double[num_values];

			if (m_Bands.GetCount() > 2 && Restriction == eAutoLaneType.LT_NORMAL)
			{
				double error_quad;
				double error_cubic;

				m_Curve.FitN(3, out error_cubic, yValues, num_values);
				m_Curve.FitN(2, out error_quad, yValues, num_values);

				if (error_cubic > 1.5 && error_quad < error_cubic)
				{
					pFitType = 2;
				}
			}

			m_Curve.FitN(pFitType, out fit_error, yValues, num_values);

			return fit_error;
		}

		// Uses the information from the band extents to setup the information for the curve fit
		public Boolean SetUpPoints()
		{
			POSITION<CRegion> pos;
			CRegion pBand;
			CPoint point, lastPoint;
			int width;

			// Clearing first means a failed setup leaves no samples. Two bands with identical
			// rectangles also fail.
			m_Curve.ClearSamplePairs();

			if (m_Bands.GetCount() < 2) {
				return false;
			}
			else if (m_Bands.GetCount() == 2 && m_Bands.GetHead().GetBoundingRect() == m_Bands.GetTail().GetBoundingRect()) {
				return false;
			}

			pos = m_Bands.GetHeadPosition();
			pBand = m_Bands.GetNext(ref pos);
			point = pBand.GetBoundingRect().CenterPoint();
			// Samples are (y, x) of band centres, so the curve gives x from y.
			m_Curve.AddSamplePair(point.y, point.x, null, false, true);
			lastPoint = point;
			width = 1;

			while (pos != null) {
				pBand = m_Bands.GetNext(ref pos);
				point = pBand.GetBoundingRect().CenterPoint();
				// Forces y to rise: centres at y 10, 10, 10 become 10, 11, 12. A later centre at
				// 30 clears the gap, becomes the new base and resets width to 1.
				if (point.y - lastPoint.y < width) {
					point.y = lastPoint.y + width;
					width++;
				}
				else {
					lastPoint = point;
					width = 1;
				}
				m_Curve.AddSamplePair(point.y, point.x, null, false, true);
			}
			return true;
		}
	}
}
