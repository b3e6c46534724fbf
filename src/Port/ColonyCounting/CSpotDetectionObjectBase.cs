/*
 * Finds colony spots by sliding a square operator over every position of the area of interest and
 * comparing the intensity of its core with four short edge segments; the same scan also builds a
 * sensitivity histogram. Each scan crops the area so the operator stays inside the image, reads
 * the operator's top and bottom rows, and keeps a per-column vertical sum (the sums row) that is
 * updated by one image row per step. DetectSpots marks the positions that pass in the gel's
 * unmeasured map, GetMinDetectionRatio records the lowest ratio, and ComputeBluePercentTable
 * counts ratios into m_pBlueTable for the sensitivity getters to read. DoSensitivityHistogram
 * allocates that table, fills it, reads the results and releases it.
 */
namespace CALTADEX.Port.ColonyCounting;

public class CSpotDetectionObjectBase
{
    // public member variables
    protected int m_nBlueTableSize;
	/// <summary>
	/// Cumulative percentage table: entry i is the percent of operator positions detected at
	/// sensitivity i+1. It is null except while DoSensitivityHistogram runs.
	/// </summary>
	protected double[]? m_pBlueTable;

    // constructors
    public CSpotDetectionObjectBase()
	{
		// One bucket per sensitivity in the 1 to 10000 range that ValidateParams enforces, so a
		// normalized ratio r lands in bucket floor(r * 10000).
		m_nBlueTableSize	= 10000;
		m_pBlueTable		= null;
	}

    // public member functions
    public virtual int DetectSpots(CGelBase pGel)
	{
		if (pGel == null)
			return (int)TLS_SpotDetectState.TLSDS_ERROR;

		// Clears the previous map before any other check, so a later failure in this method still
		// leaves the gel with no in-memory result.
		if (!ClearOldSpots(pGel))
			return (int)TLS_SpotDetectState.TLSDS_ERROR;

		CTiff pTiff = pGel.GetTiff();
		if (pTiff == null)
			return (int)TLS_SpotDetectState.TLSDS_ERROR;

		int imageWidth	= pTiff.GetImageWidth();
		int imageHeight	= pTiff.GetImageHeight();

		CSpotDetectParams parameters = pGel.GetSpotDetectParams();

        // ValidateParams writes corrected values into the parameters before it returns false, but
        // this method still returns an error for that call.
        if (ValidateParams(parameters) == false)
			return (int)TLS_SpotDetectState.TLSDS_ERROR;

        CRect pAreaOfInterest	= parameters.m_AreaOfInterest;
		if (pAreaOfInterest == CRect.r(0,0,0,0))
			pAreaOfInterest	= CRect.r(0, 0, imageWidth, imageHeight);

        int noiseFactor			= parameters.m_NoiseFactor;
		int operatorSize		= parameters.GetOperatorSize();
        int backgroundFactor	= parameters.m_BackgroundFactor;
		int sensitivity			= parameters.m_Sensitivity;

		// set up variables
		int noiseRadius			= noiseFactor / 2;
		int opRadius			= operatorSize / 2;
		int sumsRowWidth		= noiseFactor * 4;
		int noiseSqrCount		= noiseFactor * noiseFactor;
		// With sumsRowWidth outer pixels and noiseSqrCount inner pixels, the spot test reduces to
		// (mean outer + backgroundFactor) < (mean inner + backgroundFactor) * sensitivity / 10000.
		// For example, sensitivity 8475 requires the outer mean to be below 84.75 percent of the
		// inner mean, background included.
		float discriminant		= 0.0001f * sensitivity * sumsRowWidth / noiseSqrCount;
		// The background factor is added once per pixel, so each sum gets backgroundFactor times
		// its own pixel count.
		int sumInsideBackground	= backgroundFactor * noiseSqrCount;
		int sumOutsideBackground= backgroundFactor * sumsRowWidth;

		// Pulls the area in by the operator radius so that the whole window fits in the image;
		// with width 640 and radius 15, x runs from 15 to 624.
		CRect croppedAOI = CropAOI(pAreaOfInterest, imageWidth, imageHeight, opRadius);
		if(croppedAOI.left >= croppedAOI.right || croppedAOI.top >= croppedAOI.bottom)
			return (int)TLS_SpotDetectState.TLSDS_ERROR;


		// Covers every column any window in the row can touch: the cropped width plus operatorSize
		// - 1, i.e. a radius of margin on each side.
		int pRowWidth			= croppedAOI.right - croppedAOI.left + operatorSize - 1;
		int[] pHeaderRow		= new int[pRowWidth];
		int[] pFooterRow		= new int[pRowWidth];
		int[] pCalculationRow	= new int[pRowWidth];
		int[] pSumsRow			= new int[pRowWidth];

		int yOpPos				= croppedAOI.top;
		// Array index 0 of every row buffer is this image column; the Sum helpers subtract it to
		// turn image x into an index.
		int LeftMostColumnIndex	= croppedAOI.left - opRadius;

		// fill header and footer
		GetHeaderAndFooterRows(pTiff, yOpPos, opRadius, pHeaderRow, pFooterRow, 
			LeftMostColumnIndex, pRowWidth);

		// initialize the sums row
		InitializeSumsRow(pTiff, pSumsRow, yOpPos, noiseRadius, pCalculationRow, pRowWidth, 
			LeftMostColumnIndex);

		// trawl the operator across the row
		int gelMapIndex = 0;

		// create the cut down size gel map
		CGelMap pUnmeasuredGelMap = pGel.m_pUnmeasuredGelMap;
		// The map is sized to the cropped area and written row-major, one cell per operator
		// position.
		pUnmeasuredGelMap.Create(croppedAOI);
		TrawlOperatorAcrossRow(pHeaderRow, pFooterRow, pSumsRow, pUnmeasuredGelMap, croppedAOI, opRadius, 
			noiseRadius, LeftMostColumnIndex, sumInsideBackground, sumOutsideBackground, discriminant, gelMapIndex);

		// for the remaining rows update then trawl
		for (yOpPos = croppedAOI.top + 1; yOpPos < croppedAOI.bottom; yOpPos++)
		{
			// get next row of pixels and subtract and add from sums row
			GetHeaderAndFooterRows(pTiff, yOpPos, opRadius, pHeaderRow, pFooterRow,
				LeftMostColumnIndex, pRowWidth);

			// Slides the noiseFactor-row vertical window down one row by removing the row that
			// left it and adding the row that entered, instead of summing it again.
			UpdateSumsRow(pTiff, pSumsRow, pCalculationRow,	yOpPos, noiseRadius, pRowWidth, 
				LeftMostColumnIndex);

		    // trawl the operator across the row
			gelMapIndex += croppedAOI.Width();
			// GelMapIndex is passed by value, so this loop has to move it forward by the cropped
			// width before each row.
			TrawlOperatorAcrossRow(pHeaderRow, pFooterRow, pSumsRow, pUnmeasuredGelMap, croppedAOI, opRadius, 
				noiseRadius, LeftMostColumnIndex, sumInsideBackground, sumOutsideBackground, discriminant, gelMapIndex);
		}
	
		pGel.m_DetectionState = (int)TLS_SpotDetectState.TLSDS_OK;

		return (int)TLS_SpotDetectState.TLSDS_OK;
	}

    public static float GetMinDetectionRatio(CGelBase pGel)
	{
		// computes the minimum ratio of outer to inner operator intensity over the AOI
		float ratio = 0.00001f;

		if (pGel == null)
			return ratio;

		if (pGel.GetSpotDetectParams() == null)
			return ratio;

		CTiff pTiff			= pGel.GetTiff();

		int imageWidth		= pTiff.GetImageWidth();
		int imageHeight		= pTiff.GetImageHeight();

		CSpotDetectParams parameters = pGel.GetSpotDetectParams();
		// Writes the raised operator size back into the gel's parameter object, so it still holds
		// the new value after this method returns.
		parameters.SetOperatorSize(Math.Max(parameters.GetOperatorSize(), 5));	// operator must be at least 5

		CRect pAreaOfInterest	= parameters.m_AreaOfInterest;
		if (pAreaOfInterest == CRect.r(0,0,0,0))
			pAreaOfInterest	= CRect.r(0, 0, imageWidth, imageHeight);

		int noiseFactor			= parameters.m_NoiseFactor;
		int operatorSize		= parameters.GetOperatorSize();
		int backgroundFactor	= parameters.m_BackgroundFactor;

		// set up variables
		int noiseRadius			= noiseFactor / 2;
		int opRadius			= operatorSize / 2;
		int sumsRowWidth		= noiseFactor * 4;
		int noiseSqrCount		= noiseFactor * noiseFactor;
		int sumInsideBackground	= backgroundFactor * noiseSqrCount;
		int sumOutsideBackground= backgroundFactor * sumsRowWidth;

		// Odd sizes are needed so that the windows are centred on the operator position; an even
		// size gives 0.00001 back at once, the same as the other early exits.
		if (noiseFactor % 2 == 0 || operatorSize % 2 == 0)
			return ratio;

		CRect croppedAOI = CropAOI(pAreaOfInterest, imageWidth, imageHeight, opRadius);
		if(croppedAOI.left >= croppedAOI.right || croppedAOI.top >= croppedAOI.bottom)
			return ratio;

		int pRowWidth			= croppedAOI.right - croppedAOI.left + operatorSize - 1;
		int[] pHeaderRow		= new int[pRowWidth];
		int[] pFooterRow		= new int[pRowWidth];
		int[] pCalculationRow	= new int[pRowWidth];
		int[] pSumsRow			= new int[pRowWidth];

		int yOpPos				= croppedAOI.top;
		int LeftMostColumnIndex	= croppedAOI.left - opRadius;

		// fill header and footer
		GetHeaderAndFooterRows(pTiff, yOpPos, opRadius, pHeaderRow, pFooterRow, 
			LeftMostColumnIndex, pRowWidth); // ignore fail

		// initialize the sums row
		InitializeSumsRow(pTiff, pSumsRow, yOpPos, noiseRadius, pCalculationRow, pRowWidth, 
			LeftMostColumnIndex); // ignore fail

		// Starts the minimum at the raw ratio that matches a normalized ratio of 1.0; e.g. for
		// noise factor 15 this is 60 / 225 = 0.2667.
		float NofOperatorPixelsRatio = sumsRowWidth / ((float)noiseSqrCount);

		// trawl the operator across the row
		PhantomTrawlOperatorAcrossRow(pHeaderRow, pFooterRow, pSumsRow, croppedAOI, opRadius, 
			noiseRadius, LeftMostColumnIndex, sumInsideBackground, sumOutsideBackground, ref NofOperatorPixelsRatio);

		// for the remaining rows update then trawl

		for (yOpPos = croppedAOI.top + 1; yOpPos < croppedAOI.bottom; yOpPos++)
		{
			// get next row of pixels and subtract and add from sums row
			GetHeaderAndFooterRows(pTiff, yOpPos, opRadius, pHeaderRow, pFooterRow,
				LeftMostColumnIndex, pRowWidth); // ignore fail

			UpdateSumsRow(pTiff, pSumsRow, pCalculationRow,	yOpPos, noiseRadius, pRowWidth, 
				LeftMostColumnIndex);  // ignore fail

		    // trawl the operator across the row
			PhantomTrawlOperatorAcrossRow(pHeaderRow, pFooterRow, pSumsRow, croppedAOI, opRadius,
                noiseRadius, LeftMostColumnIndex, sumInsideBackground, sumOutsideBackground, ref NofOperatorPixelsRatio);
		}

		// Converts the raw minimum back to a per-pixel mean ratio, so the result is at most about
		// 1.0. DetectSpots accepts a position when this normalized ratio is below sensitivity /
		// 10000.
		ratio = (NofOperatorPixelsRatio * noiseSqrCount) / sumsRowWidth;
		return ratio;
	}

	public int ComputeBluePercentTable(CGelBase pGel, double[] pBlueTable, CRect AreaOfInterest, int NoiseFactor, int OperatorSize, int BackgroundFactor)
	{
		CTiff pTiff			= pGel.GetTiff();

		int imageWidth		= pTiff.GetImageWidth();
		int imageHeight		= pTiff.GetImageHeight();

		if (AreaOfInterest == CRect.r(0,0,0,0))
			AreaOfInterest	= CRect.r(0, 0, imageWidth, imageHeight);

		// Unlike GetMinDetectionRatio, the noise factor is also clamped here, to the same odd
		// maximum that ValidateParams uses.
		if (OperatorSize % 2 == 0 || NoiseFactor % 2 == 0)
			return (int)TLS_SpotDetectState.TLSDS_ERROR;

		// reduce noisefactor so adjustment values are under nBlueTableSize
		NoiseFactor				= Math.Min((OperatorSize+1)/2, NoiseFactor);

		if (NoiseFactor %2 == 0)
			NoiseFactor--;

		// set up variables
		int noiseRadius			= NoiseFactor / 2;
		int opRadius			= OperatorSize / 2;
		int sumsRowWidth		= NoiseFactor * 4;
		int noiseSqrCount		= NoiseFactor * NoiseFactor;
		int sumInsideBackground	= BackgroundFactor * noiseSqrCount;
		int sumOutsideBackground= BackgroundFactor * sumsRowWidth;

		CRect croppedAOI			= CropAOI(AreaOfInterest, imageWidth, imageHeight, opRadius);
		if(croppedAOI.left >= croppedAOI.right || croppedAOI.top >= croppedAOI.bottom)
			return (int)TLS_SpotDetectState.TLSDS_ERROR;


		int pRowWidth			= croppedAOI.right - croppedAOI.left + OperatorSize - 1;
		int[] pHeaderRow		= new int[pRowWidth];
		int[] pFooterRow		= new int[pRowWidth];
		int[] pCalculationRow	= new int[pRowWidth];
		int[] pSumsRow			= new int[pRowWidth];

		int yOpPos				= croppedAOI.top;
		int LeftMostColumnIndex	= croppedAOI.left - opRadius;

		// fill header and footer
		GetHeaderAndFooterRows(pTiff, yOpPos, opRadius, pHeaderRow, pFooterRow, 
			LeftMostColumnIndex, pRowWidth);

		// initialize the sums row
		InitializeSumsRow(pTiff, pSumsRow, yOpPos, noiseRadius, pCalculationRow, pRowWidth, 
			LeftMostColumnIndex);

		// Multiplying the raw outer/inner ratio by noiseSqrCount / sumsRowWidth gives the
		// per-pixel mean ratio; for noise factor 15 this is 225 / 60 = 3.75.
		float NofOperatorPixelsRatio = noiseSqrCount / ((float)sumsRowWidth);

		// trawl the operator across the row
		BlueTableTrawlOperatorAcrossRow(pHeaderRow, pFooterRow, pSumsRow, croppedAOI, opRadius, 
			noiseRadius, LeftMostColumnIndex, sumInsideBackground, sumOutsideBackground, NofOperatorPixelsRatio);

		// for the remaining rows update then trawl
		for (yOpPos = croppedAOI.top + 1; yOpPos < croppedAOI.bottom; yOpPos++)
		{
			// get next row of pixels and subtract and add from sums row
			GetHeaderAndFooterRows(pTiff, yOpPos, opRadius, pHeaderRow, pFooterRow,
				LeftMostColumnIndex, pRowWidth);

			UpdateSumsRow(pTiff, pSumsRow, pCalculationRow, yOpPos, noiseRadius, pRowWidth, 
				LeftMostColumnIndex);

		    // trawl the operator across the row
			BlueTableTrawlOperatorAcrossRow(pHeaderRow, pFooterRow, pSumsRow, croppedAOI, opRadius,
                noiseRadius, LeftMostColumnIndex, sumInsideBackground, sumOutsideBackground, NofOperatorPixelsRatio);
		}

		double total = 0.0;
		// Every operator position in the cropped area is one sample. Positions with a ratio of 1.0
		// or more are never counted, so the last entry can stay below 100.
		double nrPixels = (croppedAOI.bottom - croppedAOI.top) * (croppedAOI.right - croppedAOI.left);
		for (int i = 0; i < m_nBlueTableSize; i++)
		{
			total			+= pBlueTable[i];
			// Turns bucket counts into a running percentage. With 100 positions, 5 in bucket 0 and
			// 10 in bucket 1, the entries become 5 and 15. The counts were written to
			// m_pBlueTable, so pBlueTable must be that same array.
			pBlueTable[i]	 = 100 * total / nrPixels;
		}

		return (int)TLS_SpotDetectState.TLSDS_OK;
	}

	public int GetMinEffectiveSensitivity(double Proportion)
	{
		int i = 0;
		// Returns the first index whose cumulative percent reaches Proportion, or m_nBlueTableSize
		// if none does. It does not add 1 and needs the table to be allocated.
		for (; i < m_nBlueTableSize && m_pBlueTable![i] < Proportion; i++)
			;
	
		return i;
	}

    public int GetSensitivityFromHistogram(double dPerc)
	{
		if (m_pBlueTable == null)
			return 0;

		// A last entry of zero means no position scored below 1.0, so there is no histogram to use
		// and the default sensitivity from ValidateParams is returned.
		if (m_pBlueTable[m_nBlueTableSize-1] <= 0.0)
			return 8475;

		int i = 0;
		if(dPerc == 0.0)
			return GetThresholdSensitivity();
		else
			for (; i < m_nBlueTableSize && m_pBlueTable[i] < dPerc; i++)
				;
	
        return Math.Min(i+1, m_nBlueTableSize); // +1 so that when renumbering plate count from 1
	}

	public int GetThresholdSensitivity()
	{
		if (m_pBlueTable == null)
			return 0;

		if (m_pBlueTable[m_nBlueTableSize-1] <= 0.0)
			return 0; // there were no blue pixels at maximum sensitivity

		int i = 0;
		// Skips the empty leading buckets. The first index i with a non-zero percent gives i+1,
		// the lowest sensitivity at which any position is detected.
		for (; i < m_nBlueTableSize && m_pBlueTable[i] == 0.0; i++)
			;

        return Math.Min(i+1, m_nBlueTableSize); // +1 so that when renumbering plate count from 1
	}

	public double GetPercentageFromSensitivityHistogram(int nSensitivity)
	{
		if (nSensitivity <= 0 || nSensitivity > m_nBlueTableSize )
			return 0.0;

		if (m_pBlueTable == null)
			return 0.0;

		// Sensitivity n reads bucket n-1, which holds all ratios below n / 10000.
		return m_pBlueTable[nSensitivity - 1];
	}

	// verify that the parameters have sensible values and correct them if needed
	public static bool ValidateParams(CSpotDetectParams pParams)
	{
		int noiseFactor			= pParams.m_NoiseFactor;
		int operatorSize		= pParams.GetOperatorSize();
		int backgroundFactor	= pParams.m_BackgroundFactor;
		int sensitivity			= pParams.m_Sensitivity;

		bool bRet = true;

		if (sensitivity < 1 || sensitivity > 10000)
		{
			pParams.m_Sensitivity = 8475;
			bRet = false;
		}
		if (backgroundFactor < 0 || backgroundFactor > 65535)
		{
			pParams.m_BackgroundFactor = 1;
			bRet = false;
		}
		// The operator size is corrected before the noise factor limit is derived, so that the
		// limit follows the corrected size.
		if (operatorSize < 5 || operatorSize > 699 || operatorSize%2 == 0)
		{
			pParams.SetOperatorSize(31);
			operatorSize = 31;
			bRet = false;
		}

		// The noise factor may be at most about half the operator size, made odd; operator 31
		// gives 16, lowered to 15, and operator 5 gives 3.
		int maxNoiseFactor = (operatorSize+1)/2;
		if (maxNoiseFactor % 2 == 0)
			maxNoiseFactor--;

		if (noiseFactor < 1 || noiseFactor > maxNoiseFactor || noiseFactor % 2 == 0)
		{
			pParams.m_NoiseFactor = maxNoiseFactor;
			bRet = false;
		}
		return bRet;
	}


    // protected member functions
    protected bool ClearOldSpots(CGelBase pGel)
	{
		// ClearSpotSelection does nothing in this class; derived classes can override it to drop
		// their own spot state.
		ClearSpotSelection(pGel);

		// and discard any previous in memory result
		pGel.m_pUnmeasuredGelMap.Clear();
		return true;
	}

	protected virtual void ClearSpotSelection(CGelBase pGel)
	{
	}

	protected static CRect CropAOI(CRect AOI, int ImageWidth, int ImageHeight, int OperatorRadius)
	{
		CRect rect		= new();
		// Min and max are applied on their own, so an area of interest outside the image can give
		// left >= right; callers reject that case.
		rect.left		= Math.Max(AOI.left, OperatorRadius);
		rect.top		= Math.Max(AOI.top, OperatorRadius);
		rect.right		= Math.Min(AOI.right, ImageWidth - OperatorRadius);
        rect.bottom     = Math.Min(AOI.bottom, ImageHeight - OperatorRadius);
        return rect;
    }

    protected static bool GetHeaderAndFooterRows(CTiff pTiff, int yOpPos, int OperatorRadius, 
		int[] pHeaderRow, int[] pFooterRow, int LeftMostColumnNumber, int Width)
	{
		// Header and footer are the full image rows opRadius above and below the operator centre;
		// only a noiseFactor-wide slice at the centre of each is summed later.
		int yHeaderPos			= yOpPos - OperatorRadius;
        CPoint HeaderTopLeft	= CPoint.pt(LeftMostColumnNumber, yHeaderPos);

        // fill header
		if (pTiff.FillRowArrayFromTiff(pHeaderRow, HeaderTopLeft, Width) == false)
			return false;

		int yFooterPos			= yOpPos + OperatorRadius;
        CPoint FooterTopLeft	= CPoint.pt(LeftMostColumnNumber, yFooterPos);

        // fill footer
		if (pTiff.FillRowArrayFromTiff(pFooterRow, FooterTopLeft, Width) == false)
			return false;

		return true;
	}

	protected static bool InitializeSumsRow(CTiff pTiff, int[] pSumsRow, int yOpPos, int NoiseRadius,
		int[] pCalculationRow, int Width, int LeftMostColumnNumber)
	{
        // empty the sums row
		for (int i = 0; i < Width; i++)
			pSumsRow[i] = 0;

		// fill the calculation row and then the sum row
		int start = yOpPos + NoiseRadius;
        // Adds noiseFactor rows centred on yOpPos, so each column of the sums row holds a vertical
        // strip of that height.
        for (int j = yOpPos - NoiseRadius; j <= start; j++)
		{
			CPoint TopLeft = CPoint.pt(LeftMostColumnNumber, j);
			pTiff.FillRowArrayFromTiff(pCalculationRow, TopLeft, Width);
			AddCalculationRowToSumsRow(pSumsRow, pCalculationRow, Width);
		}

		return true;
	}

	protected static bool UpdateSumsRow(CTiff pTiff, int[] pSumsRow, int[] pCalculationRow, int yOpPos,
		int NoiseRadius, int Width, int LeftMostColumnNumber)
	{
		// This is the row just above the window for yOpPos; at the previous row it was the top row
		// of the window, which keeps the running sum exact.
		int yTrailing = yOpPos - NoiseRadius - 1;
        CPoint HeaderTopLeft = CPoint.pt(LeftMostColumnNumber, yTrailing);
		pTiff.FillRowArrayFromTiff(pCalculationRow, HeaderTopLeft, Width);
		SubtractCalculationRowFromSumsRow(pSumsRow, pCalculationRow, Width);

		int yLeading = yOpPos + NoiseRadius;
        CPoint FooterTopLeft = CPoint.pt(LeftMostColumnNumber, yLeading);
		pTiff.FillRowArrayFromTiff(pCalculationRow, FooterTopLeft, Width);
		AddCalculationRowToSumsRow(pSumsRow, pCalculationRow, Width);

		return true;
	}

	protected static void AddCalculationRowToSumsRow(int[] pSumsRow, int[] pCalculationRow, int Width)
	{ 
		for (int i = 0; i < Width; i++)
			pSumsRow[i] += pCalculationRow[i];
	}
	
	protected static void SubtractCalculationRowFromSumsRow(int[] pSumsRow, int[] pCalculationRow, int Width)
	{
		for (int i = 0; i < Width; i++)
			pSumsRow[i] -= pCalculationRow[i];
	}

	protected static void TrawlOperatorAcrossRow(int[] pHeaderRow, int[] pFooterRow, int[] pSumsRow, CGelMap pGelMap,
        CRect CroppedAOI, int OperatorRadius, int NoiseRadius, int LeftMostColumnIndex, int SumInsideBackground, 
		int SumOutsideBackground, float Discriminant, int GelMapIndex)
	{
		// Scans every x in the cropped area; for each one it builds the inner and outer sums from
		// the shared row buffers and marks the map cell when the test passes.
		for (int xOpPos = CroppedAOI.left; xOpPos < CroppedAOI.right; xOpPos++)
		{
			// sum the outside perimeter of operator
			int sumOuter		= SumOutsideIntensities(pHeaderRow, pFooterRow, pSumsRow, xOpPos, OperatorRadius, 
				NoiseRadius, LeftMostColumnIndex);

			// sum the core of the operator
			int sumInner		= SumInsideIntensities(pSumsRow, xOpPos, NoiseRadius, LeftMostColumnIndex);

			// work out the discriminating value
			float discrim		= (sumInner + (float)SumInsideBackground) * Discriminant;

			// if (sum of outside + Background factor) is less than (sum of inner + Background factor) * discriminant then 
			// there is a spot at the operator position
			if (sumOuter + (float)SumOutsideBackground < discrim)
				pGelMap.SetPixelValues(GelMapIndex, 1, CGelMap.SPOT_PIXEL);
			GelMapIndex++;
		}
	}

	protected static void PhantomTrawlOperatorAcrossRow(int[] pHeaderRow, int[] pFooterRow, int[] pSumsRow,
		CRect CroppedAOI, int OperatorRadius, int NoiseRadius, int LeftMostColumnIndex, int SumInsideBackground, 
		int SumOutsideBackground, ref float MinRatio)
	{
        for (int xOpPos = CroppedAOI.left; xOpPos < CroppedAOI.right; xOpPos++)
		{
			// sum the outside perimeter of operator
			int sumOuter		= SumOutsideIntensities(pHeaderRow, pFooterRow, pSumsRow, xOpPos, OperatorRadius, 
				NoiseRadius, LeftMostColumnIndex);

			// sum the core of the operator
			float sumInner		= SumInsideIntensities(pSumsRow, xOpPos, NoiseRadius, LeftMostColumnIndex) + (float)SumInsideBackground;

			// A zero core sum (pixel sum plus background) is skipped so that the division cannot
			// fail.
			if (sumInner != 0.0f)
			{
				float ratio = (sumOuter + (float)SumOutsideBackground) / sumInner;
				if (ratio < MinRatio)
					MinRatio = ratio;
			}
		}
	}

	protected void BlueTableTrawlOperatorAcrossRow(int[] pHeaderRow, int[] pFooterRow, int[] pSumsRow,
		CRect CroppedAOI, int OperatorRadius, int NoiseRadius, int LeftMostColumnIndex, int SumInsideBackground, 
		int SumOutsideBackground, float NofOperatorPixelsRatio)
	{
        for (int xOpPos = CroppedAOI.left; xOpPos < CroppedAOI.right; xOpPos++)
		{
			// sum the outside perimeter of operator
			int sumOuter		= SumOutsideIntensities(pHeaderRow, pFooterRow, pSumsRow, xOpPos, OperatorRadius, 
				NoiseRadius, LeftMostColumnIndex);

			// sum the core of the operator
			float sumInner		= SumInsideIntensities(pSumsRow, xOpPos, NoiseRadius, LeftMostColumnIndex) + (float)SumInsideBackground;
			if (sumInner == 0.0)
                continue;

		    // The normalized ratio here is the value that DetectSpots compares with sensitivity /
		    // 10000.
		    float ratio			= ((sumOuter + (float)SumOutsideBackground) / sumInner) * NofOperatorPixelsRatio;

			if (ratio >= 1.0)
				continue;
				
			// A ratio in [0, 1) gives an index from 0 to 9999; for example, 0.84751 lands in
			// bucket 8475.
			int index7 = (int)Math.Floor(ratio * m_nBlueTableSize);
			m_pBlueTable![index7]++;
		}
	}

	protected static int SumOutsideIntensities(int[]pHeaderRow, int[] pFooterRow, int[] pSumsRow, int x, 
		int OperatorRadius, int NoiseRadius, int LeftMostColumnNumber)
	{
		int sum = 0;
		// The outer ring is four noiseFactor-pixel segments centred on each side of the operator
		// square, 4 * noiseFactor pixels in all, not the full perimeter.
		sum += SumHorizontalEdge(x, pHeaderRow, NoiseRadius, LeftMostColumnNumber);
		sum += SumHorizontalEdge(x, pFooterRow, NoiseRadius, LeftMostColumnNumber);
		sum += SumLeftEdge(pSumsRow, x, OperatorRadius, LeftMostColumnNumber);
		sum += SumRightEdge(pSumsRow, x, OperatorRadius, LeftMostColumnNumber);
		return sum;
	}

	protected static int SumInsideIntensities(int[] pSumsRow, int xOpPos, int NoiseRadius, int LeftMostColumnNumber)
	{
		int sum = 0;
		// Adds noiseFactor sums-row columns centred on xOpPos, giving a noiseFactor by noiseFactor
		// core.
		int start = (xOpPos - NoiseRadius) - LeftMostColumnNumber;
		int end = start + (NoiseRadius + NoiseRadius);
		for (int xx = start; xx <= end ; xx++)
		{
			sum += pSumsRow[xx];
		}
		return sum;
	}

	protected static int SumHorizontalEdge(int xOpPos, int[] pRowArray, int NoiseRadius, int LeftMostColumnNumber)
	{
		int sum = 0;

		int start = xOpPos - NoiseRadius;
		int end = xOpPos + NoiseRadius;
		for (int xx = start; xx <= end; xx++)
		{
			int index = xx - LeftMostColumnNumber;
			sum += pRowArray[index]; 
		}

		return sum;
	}

	protected static int SumLeftEdge(int[] pSumsRow, int xOpPos, int OperatorRadius, int LeftMostColumnNumber)
	{
		// A single sums-row column at the operator's left edge already holds a vertical segment
		// noiseFactor pixels tall.
		int index = (xOpPos - OperatorRadius) - LeftMostColumnNumber;
		return pSumsRow[index];
	}

	protected static int SumRightEdge(int[] pSumsRow, int xOpPos, int OperatorRadius, int LeftMostColumnNumber)
	{
		int index = (xOpPos + OperatorRadius) - LeftMostColumnNumber;
		return pSumsRow[index];
	}

	public int DoSensitivityHistogram(CGelBase pGel, double Proportion, ref int MinEffectiveSensitivity, ref int BestGuessSensitivity)
	{
		if (m_pBlueTable != null)
		{
			m_pBlueTable = null;
		}

		// A new table for each call, so counts from an earlier histogram never carry over.
		m_pBlueTable = new double[m_nBlueTableSize];
		for (int i = 0; i < m_nBlueTableSize; i++)
			m_pBlueTable[i] = 0;

		CSpotDetectParams parameters = pGel.GetSpotDetectParams();
		// This writes to the gel's parameters the same way as GetMinDetectionRatio.
		parameters.SetOperatorSize(Math.Max(parameters.GetOperatorSize(), 5));	// operator must be at least 5

		CRect pAreaOfInterest	= parameters.m_AreaOfInterest;
		int noiseFactor			= parameters.m_NoiseFactor;
		int operatorSize		= parameters.GetOperatorSize();
		int backgroundFactor	= parameters.m_BackgroundFactor;
		int retCode				= ComputeBluePercentTable(pGel, m_pBlueTable, pAreaOfInterest, noiseFactor, operatorSize, backgroundFactor);

		// look for the lowest sensitivity at which propn of operator area contains a spot
		if (retCode == (int)TLS_SpotDetectState.TLSDS_OK && m_pBlueTable != null)
		{
			for (int i = 1; i < m_nBlueTableSize && m_pBlueTable[i] < Proportion; i++)
				;
		}

		// Both results are read even if the table computation failed. Then the table is all zeros,
		// which gives 0 here and 8475 for the best guess.
		MinEffectiveSensitivity	= GetThresholdSensitivity();
		BestGuessSensitivity 	= GetSensitivityFromHistogram(Proportion);
        
		if (m_pBlueTable != null)
		{
			// Releasing the table means that afterwards GetSensitivityFromHistogram,
			// GetThresholdSensitivity and GetPercentageFromSensitivityHistogram take their null
			// branches and return 0.
			m_pBlueTable = null;
		}

		return retCode;
	}
}
