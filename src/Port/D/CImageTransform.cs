namespace CALTADEX.Port.D
{
	using System;
	using System.Linq;

	using CroppedTiff = CTiff.CroppedTiff;

	/// <summary>
	/// Base for the line transforms. Curve arrays hold m_NoOfCurves + 1 entries, so every loop and
	/// range check runs to m_NoOfCurves inclusive and the last index is the top level.
	/// </summary>
	class CImageTransform
	{
		protected CroppedTiff m_pTiff;          // the input image
		protected CRect m_AreaOfInterest;       //  an assigned area of interest - must be within the bounds of the TIFF

		/// <summary>
		/// Largest pixel value for the image bit depth, e.g. 8 bits gives (1 &lt;&lt; 8) - 1 = 255.
		/// Passed to peak detection and quality rating as the signal ceiling.
		/// </summary>
		protected int m_UpperBound;

		protected int m_NoOfCurves;
		protected CSignalProcessor[] m_pCurves;
		protected CSignalProcessor[] m_pAutoCorrCurves;
		protected CSignalProcessor[] m_pAutoCovCurves;

		protected int m_AutoCorrWidth;				// peak arrays are allocated for width X height
		protected int m_AutoCorrHeight;
		protected int m_AutoCovWidth;				// peak arrays are allocated for width X height
		protected int m_AutoCovHeight;

		//////////////////////////////////////////////////////////////////////
		// public methods
		//////////////////////////////////////////////////////////////////////

		//------------------------------------------------------------------
		// get the number of curves used in curves or autocorrelation
		//
		public int GetNoOfCurves()
		{
			return m_NoOfCurves;
		}

		//------------------------------------------------------------------
		// get the domain width of the autocorrelation curves
		//
		public void GetAutoCorrLimits(out int pWidth, out int pHeight)
		{
			pWidth = m_AutoCorrWidth;
			pHeight = m_AutoCorrHeight;
		}

		//------------------------------------------------------------------
		// get the domain width of the autocovariance curves
		//
		public void GetAutoCovLimits(out int pWidth, out int pHeight)
		{
			pWidth = m_AutoCovWidth;
			pHeight = m_AutoCovHeight;
		}

		//////////////////////////////////////////////////////////////////////
		// trivial accessor methods
		//////////////////////////////////////////////////////////////////////
		public CRect GetAOI()
		{
			return m_AreaOfInterest;
		}

		public CroppedTiff GetTiff()
		{
			return m_pTiff;
		}

		// constructor to be called only from derived classes
		public CImageTransform()
		{
			m_pCurves = null;
			m_pAutoCorrCurves = null;
			m_pAutoCovCurves = null;

			// Starts with no image, so the AOI and upper bound are zeroed and every curve query
			// returns its empty result until real inputs arrive.
			SetInputs(null);
		}


		/// <summary>
		/// Builds no curves and returns true whatever the arguments, so m_pCurves stays null and
		/// the peak and value queries keep returning their empty results.
		/// </summary>
		public bool CalcCurves(int HorzStrips = 1 , int Smoothing = 1)
		{
        return true;
		}

		//------------------------------------------------------------------
		// Set inputs - can be called with a null tiff or
		//  SetInputs(CroppedTiff*,CRect)
		//
		public bool SetInputs(CroppedTiff pTiff = null)
		{
			return SetInputs(pTiff, CRect.zero);
		}

		/// <summary>
		/// Any call, even one with a null tiff, drops all curves first, so curves never outlive the
		/// image or AOI they came from.
		/// </summary>
		public bool SetInputs(CroppedTiff pTiff, CRect AOI)
		{
			// any previously allocated curves will now be useless
			DeleteCurves();

			// only do anything if allowed to do so
			if ( pTiff != null)
			{
				m_pTiff = pTiff;
				// get the complete allowable area
				CRect GeneralRect = CRect.r(0,
					                     0,
					                     m_pTiff.GetImageWidth() - 1,
					                     m_pTiff.GetImageHeight() - 1);

				// Clips the requested AOI to the image, whose bounds run from 0 to width-1 and
				// height-1.
				AOI.IntersectRect(GeneralRect,AOI);
				m_AreaOfInterest = AOI;
				// An empty or all-zero AOI, including one that falls wholly outside the image,
				// means the whole image.
				if (m_AreaOfInterest == CRect.r(0, 0, 0, 0))
				{
					m_AreaOfInterest = GeneralRect;
				}

				// An image of 32 or more bits per pixel would shift past the int range here.
				m_UpperBound = (1 << m_pTiff.GetBitsPerPixel()) - 1;
						
				return true;
				
			}
			else
			{
				m_pTiff = null;
				m_AreaOfInterest = CRect.r(0,0,0,0);
				m_UpperBound = 0;
				return false;
			}
		}

		//------------------------------------------------------------------
		//  translate a point on the tiff to a point on a scaled in screen
		//
		public CPoint ImageToScreen(CPoint point, CPoint offset,  double zoomFactor)
		{
			// Scales first and then subtracts the offset, so the offset is in screen pixels. The
			// casts truncate, e.g. x = 7 at zoom 1.5 gives 10.
			point.x = (int)(point.x * zoomFactor);
			point.y = (int)(point.y * zoomFactor);
			point -= offset;
			return point;
		}

		public void DetectPeaks(int operator_size,
								int sensitivity,
								int per_max_peak,
								bool bDetectTroughs = false,
								bool bTopLevelOnly = false)
		{
			// return immediately if curves arrays have been deleted
			if ( m_pCurves == null )
				return;

			int LowerBound;

			// Top-level-only handles just the last curve, index m_NoOfCurves.
			if ( bTopLevelOnly )
				LowerBound = m_NoOfCurves;
			else
				LowerBound = 0;

			// for all the curves
			for ( int curve = LowerBound; curve <= m_NoOfCurves; curve++)
			{
				// ask the curve to find its own peaks
				m_pCurves[curve].DetectPeaks(operator_size,
											sensitivity,
											per_max_peak,
											m_UpperBound,
											bDetectTroughs);
			}
		}

		//------------------------------------------------------------------
		// call error recovery function for all autocorrelations
		//
		public void DetectAutoCorrPeaks(int operator_size, int sensitivity, int per_max_peak)
		{
			if (m_pAutoCorrCurves == null)
			{
				return;
			}
			for (int index = 0; index <= m_NoOfCurves; index++)
			{
				// Curves whose fit failed are skipped and keep their previous peak state.
				if (m_pAutoCorrCurves[index].IsFitValid())
				{
					// make sure the graph wasnt destroyed by error recovery
					m_pAutoCorrCurves[index].ResetGraph();
					// For autocorrelation curves the height of the autocorrelation domain takes
					// the place of the pixel upper bound.
					m_pAutoCorrCurves[index].DetectPeaks(operator_size,
						sensitivity,
						per_max_peak,
						m_AutoCorrHeight,
						false);
				}
			}
		}

		//------------------------------------------------------------------
		// call error recovery function for all autocovariances
		//
		public void DetectAutoCovPeaks(int operator_size, int sensitivity, int per_max_peak)
		{
			if (m_pAutoCovCurves == null)
			{
				return;
			}
			for (int index = 0; index <= m_NoOfCurves; index++)
			{
				if (m_pAutoCovCurves[index].IsFitValid())
				{
					// make sure the graph wasnt destroyed by error recovery
					m_pAutoCovCurves[index].ResetGraph();
					// For autocovariance curves the height of the autocovariance domain takes the
					// place of the pixel upper bound.
					m_pAutoCovCurves[index].DetectPeaks(operator_size,
						sensitivity,
						per_max_peak,
						m_AutoCovHeight,
						false);
				}
			}
		}

		//------------------------------------------------------------------
		// void raw, autocorrelated, and autocovariated curves
		//
		public void DeleteCurves()
		{
			m_pCurves = null;
			m_pAutoCorrCurves = null;
			m_pAutoCovCurves = null;

			m_NoOfCurves = 0;

			m_AutoCorrWidth = 0;			// peak arrays are allocated for width X height
			m_AutoCorrHeight = 0;
			m_AutoCovWidth = 0;
			m_AutoCovHeight = 0;
		}

			//------------------------------------------------------------------
			// checks the state of a given curve location
			//
		public bool IsPeakAt(int xPos, int Curve, bool bNeedToAdjust = false)
		{
			if ( m_pCurves == null )
				return false;

			// With the flag set, xPos is in image coordinates and is moved to be relative to the
			// AOI's left edge.
			if ( bNeedToAdjust )
				xPos -= m_AreaOfInterest.left;

			// first check the location is valid
			if ( xPos < 0 || xPos >= m_AreaOfInterest.Width() )
				return false;

			if ( Curve < 0 || Curve > m_NoOfCurves )
				return false;

			// let the curve itself check whether there is a peak
			return (m_pCurves[Curve].IsPeakAt(xPos));
		}

		//------------------------------------------------------------------
		// get the number of peaks detected for this curve location
		//
		public int GetPeakCount(int Curve)
		{
			// first check that peaks have been detected
			if ( m_pCurves == null )
				return 0;

			if ( Curve < 0 || Curve > m_NoOfCurves )
				return 0;

			// ask the curve to prepare the value
			return (m_pCurves[Curve].GetPeakCount());
		}

		//------------------------------------------------------------------
		// Perform autocorrelation
		//
		public void AutoCorrelateCurves(bool bTopLevelOnly = false)
		{
			// only do anything if curves have already been obtained
			if ( m_pCurves == null )
				return;

			// allocate a pointer array for the autocorrelations of raw and
			//  watermark curves
			m_pAutoCorrCurves = Alloc.array<CSignalProcessor>(m_NoOfCurves + 1);

			// initialise the autocorrelation array size
			m_AutoCorrWidth = 0;
			// The domain limits become the largest width and height over all the curves processed.
			m_AutoCorrHeight = 0;

			int width;
			double height;
			int StartPoint;

			if ( bTopLevelOnly )
				StartPoint = m_NoOfCurves;
			else
				StartPoint = 0;
		
			int Curve;
			for ( Curve = StartPoint ; Curve <= m_NoOfCurves ; Curve++ )
			{
				m_pCurves[Curve].AutoCorrelate(m_pAutoCorrCurves[Curve],out width,out height);
				m_AutoCorrWidth = Math.Max(m_AutoCorrWidth,width);
				// The height is truncated to an int before it takes part in the maximum.
				m_AutoCorrHeight = Math.Max(m_AutoCorrHeight,(int)height);
			}
		}

		//------------------------------------------------------------------
		// Perform autocovariance
		//
		//  TopLevelOnly - only do the covariance for the main data
		//                  (the one with error recovery)
		//
		// PORT NOTE - the latest version of this software has higher
		//  resolution for the Z axis. It can also perfoem for y offset
		//  values. These features have not been ported here.
		public void AutoCovariateCurves(bool bTopLevelOnly = false)
		{
			// only do anything if curves have already been obtained
			if ( m_pCurves == null )
				return;

			// allocate a pointer array for the autocorrelations of raw, 
			//  watermark curves and first level autocorrelation
			m_pAutoCovCurves = Alloc.array<CSignalProcessor>(m_NoOfCurves + 1);

			// initialise the autocorrelation array size
			m_AutoCovWidth = 0;
			m_AutoCovHeight = 0;

			int width;
			double height;
			int StartPoint;

			if ( bTopLevelOnly )
				StartPoint = m_NoOfCurves;
			else
				StartPoint = 0;
		

			for ( int Curve = StartPoint ; Curve <= m_NoOfCurves ; Curve++ )
			{
				m_pCurves[Curve].AutoCovariate(m_pAutoCovCurves[Curve],out width,out height) ;
				m_AutoCovWidth = Math.Max(m_AutoCovWidth,width);
				m_AutoCovHeight = Math.Max(m_AutoCovHeight,(int)height);
			}
		}

		/// <summary>
		/// Gives the typical spacing between adjacent autocorrelation peaks. It returns 0 when
		/// there are no arrays, the index is bad, the fit failed, or fewer than two peaks were
		/// found.
		/// </summary>
		public int GetMedianFromAutoCorr(int Curve)
		{
			// only if arrays havs been allocated
			if ( m_pAutoCorrCurves == null )
				return 0;
		
			// only if the right Curve has been specified
			if ( Curve < 0 || Curve > m_NoOfCurves )
				return 0;

			// only if the AutoCrrelation was successful
			if ( !m_pAutoCorrCurves[Curve].IsFitValid() )
				return 0;

			// find how many peaks there were
			int NoOfSpacings = m_pAutoCorrCurves[Curve].GetPeakCount() - 1;
			// only do anything if there is at least one
			if ( NoOfSpacings < 1 )
				return 0;

			// allocate an array to store them
			int[] pSpacings = new int[NoOfSpacings];

			// zero the counters
			int SpacingCounter = 0;
			int PrevPos = 0;
			bool bIsPeakRunning = false;

			// note the locations of the peaks
			for ( int i = 0 ; i < m_pAutoCorrCurves[Curve].GetPairCount()  ; i++ )
			{
				// if there is a peak
				if ( m_pAutoCorrCurves[Curve].IsPeakAt(i) )
				{
					if ( !bIsPeakRunning )
					{
						bIsPeakRunning = true;
						// The first peak only sets the reference position. Each later peak adds
						// one spacing, so n peaks give n-1 spacings.
						PrevPos = i;
					}
					else
					{
						// save the spacing to the previous peak
						pSpacings[SpacingCounter] = i - PrevPos;
						SpacingCounter++;
						PrevPos = i;

					}	// A PEAK IS ALREADY RUNNING
				}	// !IsPeakAt()
			}	// !for

			// sanity check
			if ( NoOfSpacings != (pSpacings.Length) )
				throw new Exception("PORT NOTE: assumption that we can ignore NoOfSpacings seems to be invalid");

			// sort the array
			Array.Sort(pSpacings);

			// resolve the median by using the mean if the number of peaks are
			//  even
			int Median;
			// First median over all spacings. With an even count it is the truncated mean of the
			// middle two, e.g. 4 and 7 give 5.
			if ( NoOfSpacings%2 != 0 )
				Median = pSpacings[(NoOfSpacings/2)];
			else
				Median = (pSpacings[(NoOfSpacings/2)-1] + pSpacings[(NoOfSpacings/2)])/2;

			// calculate the limits
			int LowerSpacing = 0, UpperSpacing = NoOfSpacings-1;
			// Trims outliers. The smallest kept spacing is at least Median/2 and the largest kept
			// one is below 2*Median. With spacings {2,10,10,11,40} and a median of 10, the kept
			// range is 10..11.
			for ( int i = 0 ;i < NoOfSpacings ; i++ )
				// if  the spacing is greater than the median/2, record it
				if ( pSpacings[i] >= Median/2 )
				{
					LowerSpacing = i;
					break;
				}

			for ( int i = NoOfSpacings - 1 ; i >= 0 ; i-- )
				// if  the spacing is less than twice the median, record it
				if ( pSpacings[i] < 2*Median )
				{
					UpperSpacing = i;
					break;
				}

			int NewNoOfSpacings = (UpperSpacing - LowerSpacing) + 1;
			// Second median over the trimmed range [LowerSpacing, UpperSpacing]. With the kept
			// spacings {10,10,11} at indices 1..3, SubSpacing is 2, giving 10.
			int SubSpacing = (LowerSpacing + UpperSpacing)/2;
			if ( NewNoOfSpacings%2 != 0 )
				Median = pSpacings[SubSpacing];
			else
				Median = (pSpacings[SubSpacing] + pSpacings[SubSpacing+1])/2;

			return Median;
		}

		/// <summary>
		/// Same median-spacing procedure as GetMedianFromAutoCorr, applied to the autocovariance
		/// curves.
		/// </summary>
		public int GetMedianFromAutoCov(int Curve)
		{
			// only if arrays havs been allocated
			if ( m_pAutoCovCurves == null )
				return 0;

			// only if the right Curve has been specified
			if ( Curve < 0 || Curve > m_NoOfCurves )
				return 0;

			// only if the AutoCrrelation was successful
			if ( !m_pAutoCovCurves[Curve].IsFitValid() )
				return 0;

			// find how many peaks there were
			int NoOfSpacings = m_pAutoCovCurves[Curve].GetPeakCount() - 1;
			// only do anything if there is at least one
			if ( NoOfSpacings < 1 )
				return 0;

			// allocate an array to store them
			int[] pSpacings = new int[NoOfSpacings];

			// zero the counters
			int SpacingCounter = 0;
			int PrevPos = 0;
			bool bIsPeakRunning = false;

			// note the locations of the peaks
			for ( int i = 0 ; i <  m_pAutoCovCurves[Curve].GetPairCount() ; i++ )
			{
				// if there is a peak
				if ( m_pAutoCovCurves[Curve].IsPeakAt(i) )
				{
					if ( !bIsPeakRunning )
					{
						bIsPeakRunning = true;
						PrevPos = i;
					}
					else
					{
						// save the spacing to the previous peak
						pSpacings[SpacingCounter] = i - PrevPos;
						SpacingCounter++;
						PrevPos = i;

					}	// A PEAK IS ALREADY RUNNING
				}	// !IsPeakAt()
			}	// !for

			// sanity check
			if ( NoOfSpacings != (pSpacings.Length) )
				throw new Exception("PORT NOTE: assumption that we can ignore NoOfSpacings seems to be invalid");

			// sort the array
			Array.Sort(pSpacings);

			// resolve the median by using the mean if the number of peaks are
			//  even
			int Median;
			if ( NoOfSpacings%2 != 0 )
				Median = pSpacings[(NoOfSpacings/2)];
			else
				Median = (pSpacings[(NoOfSpacings/2)-1] + pSpacings[(NoOfSpacings/2)])/2;

			// calculate the limits
			int LowerSpacing = 0, UpperSpacing = NoOfSpacings-1;
			for ( int i = 0 ; i < NoOfSpacings ; i++ )
				// if  the spacing is greater than the median/2, record it
				if ( pSpacings[i] >= Median/2 )
				{
					LowerSpacing = i;
					break;
				}

			for ( int i = NoOfSpacings - 1 ; i >= 0 ; i-- )
				// if  the spacing is less than twice the median, record it
				if ( pSpacings[i] < 2*Median )
				{
					UpperSpacing = i;
					break;
				}

			// Trimmed median of the kept range, worked the same way as for autocorrelation.
			int NewNoOfSpacings = (UpperSpacing - LowerSpacing) + 1;
			int SubSpacing = (LowerSpacing + UpperSpacing)/2;
			if ( NewNoOfSpacings%2 != 0 )
				Median = pSpacings[SubSpacing];
			else
				Median = (pSpacings[SubSpacing] + pSpacings[SubSpacing+1])/2;

			return Median;
		}


		//------------------------------------------------------------------
		// return the values of a given location
		//
		public bool GetValue(int CurveIndex, int xIndex, out double pValue, bool bNeedToAdjust = false)
		{
			// Output defaults to 0 whenever false is returned.
			pValue = 0;

			if ( m_pCurves == null )
				return false;

			if ( bNeedToAdjust )
				xIndex -= m_AreaOfInterest.left;

			// make sure the inputs are valid
			if ( xIndex < 0 || xIndex >= m_AreaOfInterest.Width() )
				return false;
			if ( CurveIndex < 0 || CurveIndex > m_NoOfCurves )
				return false;


			// ask the curve to do the prediction
			return m_pCurves[CurveIndex].GetOutputPrediction(xIndex,out pValue,false);
		}

		//----------------------------------------------------------------------
		// return the local quality (a measure of the SNR) at a particular
		//  point on the curve
		//
		public bool GetLocalQuality(int CurveIndex, int xIndex, out float pValue, bool bNeedToAdjust = false)
		{
			pValue = 0;

			if ( m_pCurves == null )
				return false;

			if ( bNeedToAdjust )
				xIndex -= m_AreaOfInterest.left;

			// make sure the inputs are valid
			if ( xIndex < 0 || xIndex >= m_AreaOfInterest.Width() )
				return false;
			if ( CurveIndex < 0 || CurveIndex > m_NoOfCurves )
				return false;

			// ask the curve to do the calculation
			return m_pCurves[CurveIndex].GetLocalQuality(xIndex,out pValue);
		}

		//----------------------------------------------------------------------
		// find the width of a peak
		//
		public int GetPeakWidth(int Curve, int peak_pos, int height_ratio)
		{
			if ( m_pCurves == null )
				return 0;

			// Unlike the other queries, an out-of-range curve index is clamped rather than
			// rejected, so -1 reads curve 0.
			Curve = Math.Max(Curve,0);		// make sure no less than 0
			Curve = Math.Min(Curve,m_NoOfCurves);	// and no more than last level

			// ask the appropriate curve to do the calculations
			return (m_pCurves[Curve].GetPeakWidth(peak_pos,height_ratio));
		}

		//----------------------------------------------------------------------
		// find the depth of a trough
		//
		public bool GetTroughDetails(int Curve, int peak_pos, out int left_pos, out double left_mag, out int rght_pos, out double rght_mag)
		{
			// Outputs stay zero when the method returns false.
			left_mag = rght_mag = 0;
			left_pos = rght_pos = 0;

			if ( m_pCurves == null )
				return false;

			// Clamped the same way as in GetPeakWidth.
			Curve = Math.Max(Curve,0);		// make sure no less than 
			Curve = Math.Min(Curve,m_NoOfCurves);	// and no more than last level
			
			// ask the appropriate curve to do the calculations
			// returns FALSE if the conditions cannot be fulfilled
			return (m_pCurves[Curve].GetTroughDetails(peak_pos,out left_pos,
							out left_mag,out rght_pos, out rght_mag));
		}

		//------------------------------------------------------------------
		//
		//	determine the data quality of every curve - a measure of how
		//	well the bars have survived the print and scan
		//
		public void CalculateDataQuality(int NoOfSections)
		{
			// check initialisation
			if ( m_pCurves == null )
				return;

			// calculate the data quality for each curve
			for ( int curve = 0 ; curve <= m_NoOfCurves ; curve++ )
			{
				// let the signal processor object do it
				m_pCurves[curve].CalculateQualities(NoOfSections,m_UpperBound);
			}
		}

		/// <summary>
		/// Returns 0 for a missing array or a bad index. The rating is only meaningful after
		/// CalculateDataQuality has run.
		/// </summary>
		public float GetQuality(int CurveIndex)
		{
			// first check that peaks have been detected
			if ( m_pCurves == null )
				return 0;

			// make sure the inputs are valid
			if ( CurveIndex < 0 || CurveIndex > m_NoOfCurves )
				return 0;

			// ask the curve to prepare the value
			return m_pCurves[CurveIndex].GetQuality();
		}
	}
}
