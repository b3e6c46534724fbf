namespace CALTADEX.Port.ColonyCounting;

// Represents a colony spot on gel image
public class CColonySpot : CSpotBase
{
	// protected member variables - background
    protected double	m_dTotalRawBackground;			// The total raw colony background
	protected double	m_dRawBackgroundLevel;			// Raw level of background above which intensity is considered to be part of real colony

	// constructors
	public CColonySpot(CColonyGel pOwnerGel = null)  : base(pOwnerGel)
	{
		m_dTotalRawBackground	= 0.0;
		m_dRawBackgroundLevel	= 0.0;

	}

	/// <summary>
	/// The base constructor has already run the virtual CopySpot, so this second call only copies
	/// again.
	/// </summary>
	public CColonySpot(CColonySpot pSpot, CColonyGel pOwnerGel = null) : base(pSpot, pOwnerGel)
	{		
		CopySpot(pSpot);
	}


	// public member functions
    public void ComputeRawBackground(CColonyGel pGel)
	{		
		double dTotalRawBackground			= 0.0;
	    List<CChord> pSpotChords			= m_BinaryImage.m_SpotChords;
		CTiff pTiff							= pGel.GetTiff();
		double dRawBackgroundLevel			= m_dRawBackgroundLevel;

		foreach (CChord pChord in pSpotChords)
		{
			int yy	= pChord.m_StartPoint.y;
			int xx	= pChord.m_StartPoint.x;
			int End = xx + pChord.m_ChordLength;

			for (int j = xx; j < End; j++)
			{
				uint nPixelVal			= pTiff.GetSinglePixelValue(j, yy);
				double dCalibratedValue	= pTiff.GetCalibratedValue(nPixelVal);

				if (dCalibratedValue < dRawBackgroundLevel) // pixel is below the background level, use pixel
					dTotalRawBackground += dCalibratedValue;
				else // pixel is at or above the background level, use cutoff level
					dTotalRawBackground += dRawBackgroundLevel;
			}
		}

		m_dTotalRawBackground = dTotalRawBackground;
	}

	public void ClearBackground()
	{
		m_dTotalRawBackground	= 0.0;
		m_dRawBackgroundLevel	= 0.0;
	}

	// Total of all colony pixel intensity values minus background
	public override double GetVolume()
	{
		return m_Volume - m_dTotalRawBackground;
	}

	// so we still have total intensity for every spot if needed
	public double GetVolumePlusBackground()
	{
		return m_Volume;
	}

	public void SetRawBackgroundLevel(double dRawBackgroundLevel)
	{
		m_dRawBackgroundLevel = dRawBackgroundLevel;
	}

	public double GetRawBackgroundLevel()
	{
		return m_dRawBackgroundLevel;
	}

    public double GetTotalBackground()
	{
		return m_dTotalRawBackground;
	}

	/// <summary>
	/// Divides by m_Area; a spot with zero area yields infinity or NaN.
	/// </summary>
	public double GetAverageIntensity()
	{
		return GetVolumePlusBackground() / m_Area; // not accurate if background level is not uniform under spot
	}
}
