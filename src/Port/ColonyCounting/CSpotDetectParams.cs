using System;
using System.Linq;

namespace CALTADEX.Port.ColonyCounting
{
    public class CSpotDetectParams
    {
                                # region Detection Parameters

        // Sensitivity for detecting spots
        public int m_Sensitivity;   // [MIN_SENSITIVITY - MAX_SENSITIVITY]

        // Smoothing direction, noise canceling, Gauss filter
        public int m_NoiseFactor;   // [1 - 12]  DEFAULT 5

        // High-pass above threshold, background removal, mask size
        public int m_BackgroundFactor; // [0 - 14999] DEFAULT 1

        // Adaptive sensitivity limits
        public int m_SensitivityCurrentMin; // DEFAULT is MIN_SENSITIVITY
        public int m_SensitivityCurrentMax; // DEFAULT is MAX_SENSITIVITY

        // Adaptive operator size limits
        public int m_OperatorSizeCurrentMin; // DEFAULT is MIN_OPERATOR
        public int m_OperatorSizeCurrentMax; // DEFAULT is MAX_OPERATOR

        // Apply the current parameters to all gels in the gel set
        public bool m_bProcessAllGels;

        // Peak position editing...

        public int m_PenSize;

        public int m_GrowPercentage;

        // Initial minimum spot area: use any detected spot with a larger area than this
        public int m_MinArea;               // DEFAULT 4 [MIN_COLONY_AREA - max huge colony]
        public int m_SplitLevel;            // DEFAULT 7 [Spots larger then this will initiate spot splitting]
        public bool m_bSplitSpots;          // DEFAULT is true

        public bool m_bCircularAOI;
        public CRect m_AreaOfInterest;      // Pixel coords of AOI [Default is full gel image]

        // Sensitivity for detecting spots
        public const int MIN_SENSITIVITY    = 1;        // Accept spots as small as 1 SNU
        public const int MAX_SENSITIVITY    = 10000;    // Accept all spots, both medium to high and low contrast

        // Separating light, spots and dark background
        // Radius for a quick pseudo-median filter (1 to 99)
        public const int MIN_OPERATOR       = 5;        // Minimum operator size is 5 pixels radius
        public const int MAX_OPERATOR       = 699;      // Maximum operator size is 699 pixels radius

        // High-pass above threshold, background removal, mask size
        public const int MIN_BACKGROUND     = 0;        // Minimum is no background removal.
        public const int MAX_BACKGROUND     = 14999;    // Maximum is full background removal.

        public const int MAX_SPLITFACTOR    = 9;
        public const int MIN_COLONY_AREA    = 4;        // Used for return value of GetMinAcceptedSpotArea (4 is the minimum sensible value)

        #endregion
        private int m_OperatorSize;

        // For default/backup values...
        protected int m_nPrevSensitivity;
        protected int m_nPrevOperatorSize;
        protected int m_nPrevNoiseFactor;
        protected int m_nPrevBackgroundFactor;

        public CSpotDetectParams()
        {
            SetToDefault();
        }

        public override int GetHashCode()
        {
            // XOR of the same fields Equals compares, so equal objects always hash alike; fields
            // such as m_PenSize, m_GrowPercentage and m_bCircularAOI are in neither.
            return m_Sensitivity ^ m_OperatorSize ^ m_NoiseFactor ^ m_BackgroundFactor ^ m_SplitLevel
                    ^(m_bSplitSpots==true?1:0) ^ m_AreaOfInterest.left ^ m_AreaOfInterest.top ^m_AreaOfInterest.right ^
                    m_AreaOfInterest.bottom ^ m_MinArea;
        }

        /// <summary>
        /// Value equality over the detection settings only; the AOI is compared whole, and circular
        /// flag, pen size and grow percentage are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is not CSpotDetectParams)
                return false;
            CSpotDetectParams d = (CSpotDetectParams)obj;

            if (m_Sensitivity != d.m_Sensitivity)
                return false;
            if (m_OperatorSize != d.m_OperatorSize)
                return false;
            if (m_NoiseFactor != d.m_NoiseFactor)
                return false;
            if (m_BackgroundFactor != d.m_BackgroundFactor)
                return false;
            if (m_SplitLevel != d.m_SplitLevel)
                return false;
            if (m_bSplitSpots != d.m_bSplitSpots)
                return false;
            if (m_AreaOfInterest != d.m_AreaOfInterest)
                return false;
            if (m_MinArea != d.m_MinArea)
                return false;

            return true;
        }

        /// <summary>
        /// The backup values are set last so that a first failing IsValid falls back to these
        /// defaults rather than to zeros.
        /// </summary>
        public void SetToDefault()
        {
            m_Sensitivity = 9000;
            m_OperatorSize = 17;
            m_NoiseFactor = 5;
            m_BackgroundFactor = 1;

            // Adaptive limits start at the full sensitivity range but only the normal operator
            // range (5 to 99), not up to MAX_OPERATOR.
            m_SensitivityCurrentMin = GetMinimumSensitivity();
            m_SensitivityCurrentMax = GetMaximumSensitivity();
            m_OperatorSizeCurrentMin = GetMinimumOperatorSize();
            m_OperatorSizeCurrentMax = GetMaximumNormalOperatorSize();

            m_bProcessAllGels = false;
            m_bCircularAOI = true;
            m_MinArea = MIN_COLONY_AREA;
            m_SplitLevel = 7;
            m_bSplitSpots = true;
            m_PenSize = 8;
            m_GrowPercentage = 30;
            // An all-zero rectangle means no AOI, which ChangeAreaOfInterest always accepts.
            m_AreaOfInterest = CRect.r(0, 0, 0, 0);

            // For default/backup values...
            m_nPrevBackgroundFactor = m_BackgroundFactor;
            m_nPrevNoiseFactor = m_NoiseFactor;
            m_nPrevOperatorSize = GetOperatorSize();
            m_nPrevSensitivity = m_Sensitivity;
        }

        public static int GetMinimumSensitivity()
        {
            return MIN_SENSITIVITY;
        }

        public static int GetMaximumSensitivity()
        {
            return MAX_SENSITIVITY;
        }

        public static int GetMaximumNormalSensitivity()
        {
            // The normal boundary for acceptable sensitivity value.
            // Areas above this indicate that the user is considering
            // very small, questionable spots.
            return 9990;
        }

        public static int GetMinimumOperatorSize()
        {
            return MIN_OPERATOR;
        }

        public static int GetMaximumNormalOperatorSize()
        {
            // The normal boundary for acceptable operator size.  Areas above
            // this indicate that the operator radius is larger than the size
            // chosen for neighbour area selection...
            return 99;
        }

        public void SetOperatorSize(int OperatorSize)
        {
            m_OperatorSize = OperatorSize;
        }

        public int GetOperatorSize()
        {
            return m_OperatorSize;
        }

        /// <summary>
        /// Returns the previous AOI whether or not the new one was taken; a new AOI is kept only if
        /// at least 20 by 20 or the all-zero rectangle.
        /// </summary>
        public CRect ChangeAreaOfInterest(CRect NewAOI)
        {
            CRect OldAOI;
            OldAOI = m_AreaOfInterest;
            if (((NewAOI.Width() >= 20) && (NewAOI.Height() >= 20)) ||
                (NewAOI == CRect.r(0, 0, 0, 0)))
            {
                m_AreaOfInterest = NewAOI;
            }
            return OldAOI;
        }

        public void SetAreaOfInterest(CRect NewAOI)
        {
            m_AreaOfInterest = NewAOI;
        }

        public void SetCircularAOI(bool bCircle = true)
        {
            m_bCircularAOI = bCircle;
        }

        public bool IsAOICircular()
        {
            return m_bCircularAOI;
        }

        /// <summary>
        /// Trims the longer side to centre a square on the shorter one; e.g. 100 by 60 gives delta
        /// 20, left moves in 20 and right becomes at most left+61.
        /// </summary>
        public static void ConvertToCircularAOI(ref CRect rctAOI)
        {
            int delta;
            int cx,cy;

            cx=rctAOI.Width();
            cy=rctAOI.Height();

            if (cx>cy)
            {
                delta=(cx-cy)/2; /* delta in width */
                rctAOI.left+=delta;
                rctAOI.right=Math.Min(rctAOI.right, rctAOI.left+cy+1);
                return;
            }

            delta=(cy-cx)/2; /* delta in height */
            rctAOI.top+=delta;
            rctAOI.bottom=Math.Min(rctAOI.bottom, rctAOI.top+cx+1);
        }
        /// <summary>
        /// Each out-of-range value is rolled back to its last valid value and the result becomes
        /// false; each valid value becomes the new fallback, so this call changes the object.
        /// </summary>
        public bool IsValid()
        {
            bool bResult = true;

            int nSensitivity = m_Sensitivity;

            if ((nSensitivity < MIN_SENSITIVITY) ||
                (nSensitivity > GetMaximumSensitivity()))
            {
                m_Sensitivity = m_nPrevSensitivity;
                bResult = false;
            }
            else
                m_nPrevSensitivity = m_Sensitivity;


            int BackgroundFactor = m_BackgroundFactor;

            if ((BackgroundFactor < MIN_BACKGROUND) ||
                (BackgroundFactor > MAX_BACKGROUND))
            {
                m_BackgroundFactor = m_nPrevBackgroundFactor;
                bResult = false;
            }
            else
                m_nPrevBackgroundFactor = m_BackgroundFactor;


            // The operator is checked before the noise factor because the noise limit is derived
            // from it.
            int OperatorSize = GetOperatorSize();

            // Operator size must be ODD and within limits...
            if ((OperatorSize < GetMinimumOperatorSize()) ||
                (OperatorSize > MAX_OPERATOR) ||
                (OperatorSize % 2 == 0))
            {
                SetOperatorSize(m_nPrevOperatorSize);
                bResult = false;
            }
            else
                m_nPrevOperatorSize = OperatorSize;


            // NOISE FACTOR
            int LimitForNoise = ((GetOperatorSize() + 1) / 2);
            if (LimitForNoise % 2 == 0)
                LimitForNoise--;

            int nNoiseFactor = m_NoiseFactor;

            if ((nNoiseFactor < 1) ||
                (nNoiseFactor > LimitForNoise) ||
                (nNoiseFactor % 2 == 0))
            {
                m_NoiseFactor = m_nPrevNoiseFactor;
                bResult = false;
            }
            else
                m_nPrevNoiseFactor = nNoiseFactor;


            return bResult;
        }
        /// <summary>
        /// Builds settings from a request body; an AOI kind other than "none" needs points, and
        /// their bounding box becomes the AOI.
        /// </summary>
        public static CSpotDetectParams fromJSON(CALTADEX.JSONBody.DetectColonyParamsBody p)
        {
            CSpotDetectParams @params = new CSpotDetectParams();
            @params.m_AreaOfInterest = p.aoi.kind != "none" ? (p.aoi.points != null) ? CRect.r((int)p.aoi.points.Min(x => x.x),
                                                                                                     (int)p.aoi.points.Min(x => x.y),
                                                                                                     (int)p.aoi.points.Max(x => x.x),
                                                                                                     (int)p.aoi.points.Max(x => x.y)) 
                                                                                            : throw new NullReferenceException("points must not be null")
                                                            : CRect.r(0, 0, 0, 0);
            @params.m_BackgroundFactor = p.backgroundFactor;
            @params.m_bCircularAOI = false;
            @params.m_bProcessAllGels = true;
            // A split level of zero or below turns spot splitting off.
            @params.m_bSplitSpots = p.splitLevel > 0;
            @params.m_MinArea = p.minArea;
            @params.m_GrowPercentage = 1;
            @params.m_NoiseFactor = p.noiseFactor;
            @params.m_OperatorSize = p.operatorSize;
            @params.m_Sensitivity = p.sensitivity;
            @params.m_SplitLevel = p.splitLevel;
            return @params;

        }
    }
}
