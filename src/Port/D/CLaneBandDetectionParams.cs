/*
 * Holds the band-detection settings for a lane as public fields and converts the edge-type and
 * max-peak-type codes to and from display strings.
 */
using System;
using System.Runtime.CompilerServices;

namespace CALTADEX.Port.D;
internal class CLaneBandDetectionParams
{
    public int m_nBandMinSlope;

    public int m_nBandNoiseFactor;

    public int m_nBandPercentMaxPeak;

    public int m_nEdgeType;

    public int m_nMaxpeakType;

    public int m_nEdgeParameter;

    public bool m_bEdited;

    public void SetParams(int nBandMinSlope, int nBandNoiseFactor, int nBandPercentMaxPeak, int nEdgeType, int nMaxpeakType, int nEdgeParameter)
    {
        m_nBandMinSlope = nBandMinSlope;
        m_nBandNoiseFactor = nBandNoiseFactor;
        m_nBandPercentMaxPeak = nBandPercentMaxPeak;
        m_nEdgeType = nEdgeType;
        m_nMaxpeakType = nMaxpeakType;
        m_nEdgeParameter = nEdgeParameter;
    }

    /// <summary>
    /// Codes 0 to 3 map to names; any other code reads as "Automatic Edges", the same as 1.
    /// </summary>
    public string GetEdgeTypeAsString()
    {
        return m_nEdgeType switch
        {
            0 => "Single Edge",
            1 => "Automatic Edges",
            2 => "Fixed Width",
            3 => "Percentage",
            _ => "Automatic Edges",
        };
    }

    /// <summary>
    /// An unrecognised string leaves the code at 1, Automatic Edges.
    /// </summary>
    public void GetEdgeTypeFromString(string edgeTypeString)
    {
        m_nEdgeType = 1;
        if (edgeTypeString == "Single Edge")
        {
            m_nEdgeType = 0;
        }
        else if (edgeTypeString == "Automatic Edges")
        {
            m_nEdgeType = 1;
        }
        else if (edgeTypeString == "Fixed Width")
        {
            m_nEdgeType = 2;
        }
        else if (edgeTypeString == "Percentage")
        {
            m_nEdgeType = 3;
        }
    }

    /// <summary>
    /// Any code other than 1 reads as "Gel".
    /// </summary>
    public string GetMaxPeakTypeAsString()
    {
        return m_nMaxpeakType switch
        {
            0 => "Gel",
            1 => "Lane",
            _ => "Gel",
        };
    }

    /// <summary>
    /// Only "Lane" selects 1; any other string gives 0.
    /// </summary>
    public void GetMaxPeakTypeFromString(string maxTypeString)
    {
        m_nMaxpeakType = 0;
        if (maxTypeString == "Gel")
        {
            m_nMaxpeakType = 0;
        }
        else if (maxTypeString == "Lane")
        {
            m_nMaxpeakType = 1;
        }
    }
}
