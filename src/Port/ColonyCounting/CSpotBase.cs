namespace CALTADEX.Port.ColonyCounting;

/// <summary>
/// Holds one detected spot: its run-length chords, measurements and density-weighted centroid;
/// selection changes are mirrored into the owner gel's counts.
/// </summary>
public class CSpotBase
{
    // public member variables
    public int m_SpotNum;			// identifying number of the spot
    public bool m_bSelected;			// spot has been selected by user or algorithm

    public double m_Volume;			// integrated density for spot (constraint based on spot detection)
    public double m_Circularity;		// shape factor: 0=elongated to 1=circular
    public double m_EquivalentRadius;	// radius of a circle of the same area as the spot
    public double m_Area;			// area of the spot in image pixels
    public double m_PeakHeight;		// maximum pixel value (calibrated)

    public CBinaryImage m_BinaryImage;	// run-length encoded data to identify the spot

    // protected member variables
	protected CGelBase m_pOwnerGel;		// the gel object for which minimum distances are calculated
										// this member is not serialized.

	protected CPoint m_Coord;			// centroid of spot (density-weighted)


    // constructors
	public CSpotBase(CGelBase pOwnerGel = null)
	{	
		m_SpotNum		= -1;		// unknown ID
		m_bSelected		= true;		// originally selected
		m_BinaryImage	= new();	// blank run-length encoded data
		m_Volume		= 0.0;
		m_Circularity	= 0.0;
		m_EquivalentRadius	= 0.0;
		m_Area			= 0.0;
		m_PeakHeight	= 0.0;
		m_Coord			= CPoint.pt(0,0);
		m_pOwnerGel		= pOwnerGel; // the base class may use this to override basic things like volume and intensity
	}

	public CSpotBase(CSpotBase pSpot, 
		CGelBase pOwnerGel = null) // maybe set from the serializer - you can override the owner
	{
		m_BinaryImage	= new();
		// CopySpot writes into m_BinaryImage, so it must be allocated before the copy; the owner
		// is set afterwards and is never taken from the source spot.
		CopySpot(pSpot);
		m_pOwnerGel		= pOwnerGel;
	}


    // public member functions
    public virtual void CopySpot(CSpotBase pSpot)
	{
		m_SpotNum		= pSpot.m_SpotNum;
		// Goes through the virtual selection check, so a derived class may copy a different
		// selection state than the source's raw flag.
		m_bSelected		= pSpot.IsSelectedForDisplay(false);	// the base class may override the result from this function
		m_Volume		= pSpot.m_Volume;
		m_Circularity	= pSpot.m_Circularity;
		m_EquivalentRadius = pSpot.m_EquivalentRadius;
		m_Area			= pSpot.m_Area;
		m_PeakHeight	= pSpot.m_PeakHeight;
		m_Coord			= pSpot.m_Coord;
		m_BinaryImage.CopyBinary(pSpot.m_BinaryImage);
	}
    public virtual double GetVolume()
	{
		return m_Volume;
	}
	public virtual double GetRawVolume()
	{
		return m_Volume;
	}
	public virtual double GetPeakHeight()
	{
		return m_PeakHeight;
	}
	/// <summary>
	/// Only a real change touches the gel, so repeated calls with the same state never double-count
	/// m_NumSelectedSpots or measurements. Needs an owner gel when the state changes.
	/// </summary>
	public virtual bool SetSelectionStatus(bool bSelect)
	{
        bool bStateChanged = false;

		if (bSelect != m_bSelected)
		{
			m_bSelected = bSelect;

			CGelBase pGel = GetGel();
			if (m_bSelected)
			{
			    pGel.m_NumSelectedSpots++;
			    pGel.AddSpotMeasurements(this);
			}
			else
	        {
			    pGel.m_NumSelectedSpots--;
			    pGel.RemoveSpotMeasurements(this);
			}

		    bStateChanged = true;
			// note that the actual bStateChanged variable returned may be invalidated if the
			// base class result ignores this inversion
		}
        return bStateChanged;
	}

	public virtual bool UpdateSelectionStatus()
	{
		this.SetSelectionStatus(true);
		return m_bSelected;
	}

	public void InvertSelection()
	{
		this.SetSelectionStatus(!m_bSelected);
	}

    public virtual bool IsSelectedForDisplay(bool bIgnoreBasic = false)
	{
		// base class returns m_bSelected - allows for override in derived classes
		// set bIgnoreBasic if ignoring the basicblob check
		return bIgnoreBasic || m_bSelected;
	}

	public virtual bool AreMeasurementsTheSame(CSpotBase other)
	{
		// Exact floating-point comparisons; peak height and selection are not part of the
		// comparison.
		if (m_Area		!= other.m_Area)
			return false;
		if (m_Circularity!= other.m_Circularity)
			return false;
		if (m_Coord		!= other.m_Coord)
			return false;
		if (m_EquivalentRadius != other.m_EquivalentRadius)
			return false;
		if (m_Volume	!= other.m_Volume)
			return false;
		
		return true;
	}

	/// <summary>
	/// With full containment the union equals Rect only when Rect already encloses the spot's
	/// bounding rectangle; otherwise any overlap counts.
	/// </summary>
	public bool IsSpotInRect(CRect Rect, out CRect SpotRect, bool bCompleteContainment = false)
	{
		// only used for selecting spots via a area rubber band box
		SpotRect		= m_BinaryImage.GetBoundingRectangle();

		if (bCompleteContainment)
		{
			// rect must contain the entire spot bounding rectangle
			if (CRect.UnionRects(Rect, SpotRect) == Rect)
				return true;
		}
		else
		{
			// if the AOI rect intersects the spot bounding rectangle then the spot must
			// pass through the AOI
			if (CRect.IntersectsRect(Rect, SpotRect))
				return true;
		}
		return false;
	}

	public void GetScaledCoords(out double pxScale, out double pyScale)
	{
		// these are the micron-equivalent hpos and vpos coordinates 
		// not taking account of the choice of units
		pxScale = m_Coord.x;
		pyScale = m_Coord.y;

		// Axis scales that are NaN leave the raw pixel coordinate in place for that axis.
		double		dAxl = 0.0, dAyl = 0.0;
		CGelBase	pGel = GetGel();
		CGelBase.GetScale(out dAxl, out dAyl);

		if (! Double.IsNaN(dAxl))
			pxScale = m_Coord.x / dAxl;
		if (! Double.IsNaN(dAyl))
			pyScale = m_Coord.y / dAyl;
	}

	/// <summary>
	/// Sums calibrated values along each chord and keeps the largest single height as the peak; an
	/// empty chord list gives volume 0 and peak 0.
	/// </summary>
	public virtual double RecomputeVolume(CTiff pTiff)
	{
		double dVolume = 0.0;
		m_PeakHeight = 0.0;
		foreach (CChord pChord in m_BinaryImage.m_SpotChords)
		{
			CPoint pt1 = CPoint.pt(pChord.m_StartPoint.x, pChord.m_StartPoint.y);			// start point
			// End point is inclusive, hence the -1: a chord starting at x=10 of length 3 covers
			// 10..12.
			CPoint pt2 = CPoint.pt(pChord.m_StartPoint.x + pChord.m_ChordLength - 1, pChord.m_StartPoint.y);// end point
			double dHeight;
			dVolume += pTiff.GetCalibratedTotalPixelValue(pt1, pt2, out dHeight);
			if (dHeight > m_PeakHeight)
				m_PeakHeight = dHeight;
		}
		m_Volume = dVolume;
		return dVolume;
	}

	/// <summary>
	/// Weighted centroid from row and column projections of calibrated pixels. Relies on m_Volume
	/// matching the same pixels, so RecomputeVolume must run first.
	/// </summary>
	public void RecomputeCoords(CTiff pTiff)
	{
		const int nHorizontalAdjust = 1;

		CRect rect = m_BinaryImage.GetBoundingRectangle();

		// Widens the rectangle by one pixel so the projection arrays are large enough for every
		// chord column.
		rect.InflateRect(0, 0, nHorizontalAdjust, 0);

		int width	= rect.Width();
		int height	= rect.Height();

		double[] pHorizHist;
		double[] pVertHist;
		pHorizHist	= new double[width];
		pVertHist	= new double[height];

		foreach (CChord pChord in m_BinaryImage.m_SpotChords)
		{
			CPoint pt1 = CPoint.pt(pChord.m_StartPoint.x,                       pChord.m_StartPoint.y); // start point
			CPoint pt2 = CPoint.pt(pChord.m_StartPoint.x + pChord.m_ChordLength - 1, pChord.m_StartPoint.y); // end point

            for (int x = pt1.x; x <= pt2.x; x++)
			{
                uint nSinglePixel = pTiff.GetSinglePixelValue(x, pt1.y);
                double dCalibratedValue = pTiff.GetCalibratedValue(nSinglePixel);

                pHorizHist[x - rect.left] += dCalibratedValue;
                pVertHist[pt1.y - rect.top] += dCalibratedValue;
            }
		}

		CPoint Adjust = GetCoord();
		double wc = 0.0;
        double hc = 0.0;
		for (int xx = 0; xx < width; xx++)
			wc += pHorizHist[xx] * (xx + 1);
		for (int yy = 0; yy < height; yy++)
			hc += pVertHist[yy] * (yy + 1);
		// A zero or negative volume would divide by zero or flip the centroid, so the unweighted
		// chord centre is used instead.
		if (m_Volume > 0.0)
		{
			Adjust.x = (int)((wc / m_Volume) + rect.left - 0.5);
			Adjust.y = (int)((hc / m_Volume) + rect.top - 0.5);
        }
		else
		{
		    // seen this with a run of about 7 or more very tall spots at top rhs AOI in
		    // p2170080g43sld001 most dramatically in reduction and fit ltm96_160_active at sensitivity ~ 17100
		    // where contour edge meets background
		    Adjust = ComputeCoordOfSpotWithZeroVolume();
		}
        SetCoord(Adjust);
	}

    /// <summary>
    /// Area-weighted centre of the chords, ignoring intensity. Divides by m_Area, so m_Area must
    /// equal the total chord length and be non-zero.
    /// </summary>
    public CPoint ComputeCoordOfSpotWithZeroVolume()
    {
        CPoint OutPoint = CPoint.pt(0, 0);
        CRect Rect = m_BinaryImage.GetBoundingRectangle();

        // a rather bad patch up to give our centre to the spot with zero volume
        // (1) for x we take average of middle pixel row i.e. (max_x + min_x) / 2
        double sum_wx = 0.0;
        double sum_wy = 0.0;
        foreach (CChord pChord in m_BinaryImage.m_SpotChords)
        {
            // Adds (start + end) * length, twice the chord midpoint times its length; the factor 2
            // is removed by m_Area * 2 below.
            sum_wx += ((pChord.m_StartPoint.x + pChord.m_StartPoint.x + pChord.m_ChordLength - 1) * pChord.m_ChordLength);
            sum_wy += pChord.m_StartPoint.y * pChord.m_ChordLength;
        }
        OutPoint.x = (int)((sum_wx / (m_Area * 2)) + 0.5);
        OutPoint.y = (int)((sum_wy / m_Area) + 0.5);
        return OutPoint;
    }

	public virtual bool IsPointInSpot(CPoint Point)
	{
		foreach (CChord pChord in m_BinaryImage.m_SpotChords)
		{
			// Chord end is exclusive here: x must lie in [start, start + length).
			if (Point.y == pChord.m_StartPoint.y && Point.x >= pChord.m_StartPoint.x &&
				Point.x < pChord.m_StartPoint.x + pChord.m_ChordLength)
				return true;
		}

		return false;
	}

	// accessor functions
    public CGelBase GetGel()
	{
		return m_pOwnerGel;
	}

	public CPoint GetCoord()
	{
		return m_Coord;
	}

	public void SetCoord(CPoint Point)
	{
		m_Coord = Point;
	}

	public void SetCoord(int xCoord, int yCoord)
	{
		m_Coord = CPoint.pt(xCoord, yCoord);
	}

	public void SetOwnerGel(CGelBase pOwner)
	{
		m_pOwnerGel = pOwner;
	}


    public virtual double GetEuclideanDistance(CPoint Point)
	{
		// returns the squared distance, computed directly from the integer coordinates

		CPoint myPoint	= GetCoord();

		int xx			= myPoint.x - Point.x;
		int yy			= myPoint.y - Point.y;
        
		return xx*xx + yy*yy;
	}
}
