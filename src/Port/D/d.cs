#nullable enable

using CALTADEX.ImageLib;
using CALTADEX.f;

namespace CALTADEX.Port.D
{
    internal interface ICoordConverter
    {
        /// <summary>
        /// Converts in place between view and document coordinates; each pair should be inverses.
        /// </summary>
        void ViewToDoc(ref double x, ref double y);
        void ViewToDoc(ref CPoint point);
        void DocToView(ref double x, ref double y);
        void DocToView(ref CPoint point);
    }

    public enum eUpdate
    {
        /// <summary>
        /// Negative values, so they can share a field with non-negative counts or indices.
        /// </summary>
        REMEASURE = -1,
        REANALYSE = -2,
        UNMEASURED = -3
    }

    public enum eLaneMethod
    {
        STD_AUTO_DETECTION = 0,
        STD_MANUAL_DETECTION,
        /// <summary>
        /// Value 4 is set explicitly, leaving 2 and 3 unused.
        /// </summary>
        NO_DETECTION = 4,
    }

    /// <summary>
    /// Direction from one edge-chain point to the next; BAAAD when it cannot be told.
    /// </summary>
    public enum eEdgeDir
    {
        BAAAD, NORTH, NORTH_EAST, EAST, SOUTH_EAST, SOUTH, SOUTH_WEST, WEST, NORTH_WEST
    }

    internal static class CConstants
    {
        /// <summary>
        /// Codes of a lane's peaks array: a band's peak row is 2 and each of its edges is 3.
        /// </summary>
        public enum PeakType { PEAK_PEAK = 2, PEAK_EDGE = 3 }
    }

    public enum eAutoLaneMethod
    {
        LM_METHOD1 = 0,
        LM_METHOD2,
        LM_BOTH
    }

    public enum eGapType
    {
        /// <summary>
        /// Says whether gaps between lanes look darker or lighter than the lanes.
        /// </summary>
        GAPS_DARKER,
        GAPS_LIGHTER,
        GAPS_UNKNOWN
    };

    public enum eAutoLaneType
    {
        LT_NORMAL,
        LT_STRAIGHT,
        LT_VERTICAL
    };


    internal enum eRegionContent
    {
        EMPTY,			// No image data
        DARKER,			// Dark relative to neighbourhood 
        LIGHTER,		// Light relative to neighbourhood
        NOT_KNOWN
    };

    /// <summary>
    /// Result of a curve fit; dRSquared is only meaningful when bFitIsValid is true.
    /// </summary>
    public struct FITSTATUS
    {
        public bool bFitIsValid;
        public bool bFitIsOld;
        public double dRSquared;
    }
}
