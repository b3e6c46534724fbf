using System;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// One band as seen by lane matching. -1 marks a missing Rf or molecular weight, and UNMATCHED
    /// with NOT_MATCHED marks a band with no partner.
    /// </summary>
    internal class CMatchingBand
    {
        public enum eMatchType
        {
            MATCH_BY_POSITION = 0,
            MATCH_BY_RF = 1,
            MATCH_BY_MW = 2
        }

        public enum eMatchingMethod
        {
            CT_DICE = 0,
            CT_PEARSON = 1
        }

        public enum eMatchingCombination
        {
            MATCH_PAIR = 0,       //Standard matching, each pair of lanes matched independently
            MATCH_COLUMN = 1,     //All pairs within blot analysis are matched independently
            MATCH_SYNTHETIC = 2,  //Matching using synthetic standards
            MATCH_ALL_V_ALL = 3,  //All lanes are matched against each other in a single matching problem
            MATCH_ORDERED_SET = 4 //All lanes matched within set only
        }

        public const double BIG_DOUBLE = 1.70E+308; //1.7e+308 is the max value for a double (used when setting initial distances to max value so check to find a minimum value will work)

        public const int BASELINE = 0;
        public const int PEAK = 1;
        public const int MAXPEAK = 2;
        public const int MAXTROUGH = 3;

        public const int UNMATCHED = 10000;

        public const int NOT_MATCHED = 0;
        public const int BAND_MATCHED = 1;


        public const int MW_LOWER = 0;
        public const int MW_BAND = 1;
        public const int MW_UPPER = 2;

        protected CChannelLane m_nLanePointerAsInteger;
        protected int m_nPositionInArray;   //Maintains the original position in the lane as "located" in the BandArray
        protected int m_nNumber;            //Number of the band
        protected double m_nPeakHeight;        //Peak of the band
        protected double m_nArea;				//Area of the band
        protected int m_nPixelPosition;		//Pixel position along Lane of the band
        protected int m_nLeftEdge;			//Pixel of the left edge
        protected int m_nRightEdge;			//Pixel of the right edge
        protected double m_nPeakBackgr;		// bgr value at the peak position
        protected double[] m_nMolecularWeight = new double[3];	// Lower, actual, and upper estimates of the molecular weight respectively
        protected double m_nRf;
        protected int m_nRefBandNum;		// the refBandNum to which this band is matched
        protected int m_nMatched;			// the status of the matching for this band	
        protected bool m_MatchEdited;      // flags whether a match has been edited.
        private bool m_bIsRefBand;
        private string m_strRefMWUnitType;

        public CMatchingBand(CChannelLane nLanePointerAsInteger, int nPositionInArray = -1, bool bIsRefBand = false, string strRefMWUnitType = "")
        {
            m_nLanePointerAsInteger = nLanePointerAsInteger;
            m_nRefBandNum = UNMATCHED;
            m_nMatched = NOT_MATCHED;
            m_nRf = -1;  //-1 equates to NULL (no m_nRf value);
            m_nMolecularWeight[CMatchingBand.MW_LOWER] = -1.0f; //-1 equates to NULL (no m_nMolecularWeight value)
            m_nMolecularWeight[CMatchingBand.MW_BAND] = -1.0f; //-1 equates to NULL (no m_nMolecularWeight value)
            m_nMolecularWeight[CMatchingBand.MW_UPPER] = -1.0f; //-1 equates to NULL (no m_nMolecularWeight value)
            m_nNumber = -1;            //Number of the band
            m_nPeakHeight = 0.0;        //Peak of the band
            m_nArea = 0.0;				//Area of the band
            m_nPixelPosition = 0;		//Pixel position along Lane of the band    
            m_nLeftEdge = 0;			//Pixel of the left edge
            m_nRightEdge = 0;			//Pixel of the right edge
            m_nPeakBackgr = 0.0;		// bgr value at the peak position
            m_bIsRefBand = bIsRefBand;
            m_strRefMWUnitType = strRefMWUnitType;
            m_nPositionInArray = nPositionInArray;
            m_MatchEdited = false;
        }

        public CMatchingBand(CChannelLane nLanePointerAsInteger, 
            int nNumber, 
            double nPeakHeight, 
            double nArea, 
            int nPixelPosition, 
            int nLeftEdge, 
            int nRightEdge, 
            double nPeakBackgr, 
            double[] pMolecularWeight,
            double nRf,
            bool bIsRefBand = false,
            string strRefMWUnitType = "", 
            int nPositionInArray = -1)
        {
            m_nLanePointerAsInteger = nLanePointerAsInteger;
            m_nNumber = nNumber;
            m_nPeakHeight = nPeakHeight;
            m_nArea = nArea;
            m_nPixelPosition = nPixelPosition;
            m_nLeftEdge = nLeftEdge;
            m_nRightEdge = nRightEdge;
            m_nPeakBackgr = nPeakBackgr;
            if (pMolecularWeight != null)
            {
                // Assumes a non-null array has at least three entries.
                m_nMolecularWeight[CMatchingBand.MW_LOWER] = pMolecularWeight[0];
                m_nMolecularWeight[CMatchingBand.MW_BAND] = pMolecularWeight[1];
                m_nMolecularWeight[CMatchingBand.MW_UPPER] = pMolecularWeight[2];
            } else 
            { 
                m_nMolecularWeight[CMatchingBand.MW_LOWER] = -1.0f; //-1 equates to NULL (no m_nMolecularWeight value)
                m_nMolecularWeight[CMatchingBand.MW_BAND] = -1.0f; //-1 equates to NULL (no m_nMolecularWeight value)
                m_nMolecularWeight[CMatchingBand.MW_UPPER] = -1.0f; //-1 equates to NULL (no m_nMolecularWeight value)
            }
            m_nRf = nRf;
            m_nRefBandNum = UNMATCHED;
            m_nMatched = NOT_MATCHED;
            m_bIsRefBand = bIsRefBand;
            m_strRefMWUnitType = strRefMWUnitType;
            m_nPositionInArray = nPositionInArray;
            m_MatchEdited = false;
        }

        /// <summary>
        /// Copies the measurements but always resets the match state and the edited flag.
        /// </summary>
        public CMatchingBand(CChannelLane nLanePointerAsInteger, CMatchingBand pMatchingBand, int nPositionInArray)
        {
            m_nLanePointerAsInteger = nLanePointerAsInteger;
            m_nNumber = pMatchingBand.m_nNumber;
            m_nPeakHeight = pMatchingBand.m_nPeakHeight;
            m_nArea = pMatchingBand.m_nArea;
            m_nPixelPosition = pMatchingBand.m_nPixelPosition;
            m_nLeftEdge = pMatchingBand.m_nLeftEdge;
            m_nRightEdge = pMatchingBand.m_nRightEdge;
            m_nPeakBackgr = pMatchingBand.m_nPeakBackgr;
            m_nMolecularWeight[CMatchingBand.MW_LOWER] = pMatchingBand.m_nMolecularWeight[CMatchingBand.MW_LOWER];
            m_nMolecularWeight[CMatchingBand.MW_BAND] = pMatchingBand.m_nMolecularWeight[CMatchingBand.MW_BAND];
            m_nMolecularWeight[CMatchingBand.MW_UPPER] = pMatchingBand.m_nMolecularWeight[CMatchingBand.MW_UPPER];
            m_nRf = pMatchingBand.m_nRf;
            m_nRefBandNum = UNMATCHED;
            m_nMatched = NOT_MATCHED;
            m_bIsRefBand = pMatchingBand.m_bIsRefBand;
            m_strRefMWUnitType = pMatchingBand.m_strRefMWUnitType;
            m_nPositionInArray = nPositionInArray;
            m_MatchEdited = false;
        }

        public ulong GetBandsLaneID()
        {
            throw new Exception("KM: Is this being used?...I guess so!");
        }

        /* 
        * Public Methods 
        */

        //Mutators
        public void SetPositionInArray(int nPositionInArray)
        {
            m_nPositionInArray = nPositionInArray;
        }

        public void SetNumber(int nNewNum)
        {
            m_nNumber = nNewNum;
        }

        public void SetPeakHeight(double nNewHeight)
        {
            m_nPeakHeight = nNewHeight;
        }

        public void SetPeakBackgr(double nNewBackgr)
        {
            m_nPeakBackgr = nNewBackgr;
        }

        public void SetArea(double nNewArea)
        {
            m_nArea = nNewArea;
        }

        public void SetPixelPosition(int nNewPos)
        {
            m_nPixelPosition = nNewPos;
        }

        public void SetLeftEdge(int nNewEdge)
        {
            m_nLeftEdge = nNewEdge;
        }

        public void SetRightEdge(int nNewEdge)
        {
            m_nRightEdge = nNewEdge;
        }

        public void SetMW(double nNewMW, int nIndex)
        {
            m_nMolecularWeight[nIndex] = nNewMW;
        }

        public void SetRf(double nNewRf)
        {
            m_nRf = nNewRf;
        }

        public void SetRefBandNum(int nNewRefBandNum)
        {
            m_nRefBandNum = nNewRefBandNum;
        }

        public void SetMatched(int nNewMatch)
        {
            m_nMatched = nNewMatch;
        }

        public void SetIsRefBand(bool bIsRefBand)
        {
            m_bIsRefBand = bIsRefBand;
        }

        public void SetMatchEdited(bool isEdited)
        {
            m_MatchEdited = isEdited;
        }

        //Accessors
        public int GetPositionInArray()
        {
            return m_nPositionInArray;
        }

        public int GetNumber()
        {
            return m_nNumber;
        }

        public double GetPeakHeight()
        {
            return m_nPeakHeight;
        }

        public double GetPeakBackgr()
        {
            return m_nPeakBackgr;
        }

        public double GetArea()
        {
            return m_nArea;
        }

        public int GetPixelPosition()
        {
            return m_nPixelPosition;
        }

        public int GetLeftEdge()
        {
            return m_nLeftEdge;
        }

        public int GetRightEdge()
        {
            return m_nRightEdge;
        }

        public double GetMW(int part)
        {
            return m_nMolecularWeight[part];
        }

        public double GetRf()
        {
            return m_nRf;
        }

        public int GetRefBandNum()
        {
            return m_nRefBandNum;
        }

        public int GetMatched()
        {
            return m_nMatched;
        }

        public bool IsMatchEdited()
        {
            return m_MatchEdited;
        }
        

        public double GetMatchingValue(int nMatchType, string strMWUnitType)
        {
            double nMatchValue = 0.0f;

            // Unknown match types return 0.
            switch (nMatchType)
            {
                case ((int)eMatchType.MATCH_BY_POSITION):
                    nMatchValue = this.GetPixelPosition();
                    break;
                case ((int)eMatchType.MATCH_BY_RF):
                    nMatchValue = this.GetRf();
                    break;
                case ((int)eMatchType.MATCH_BY_MW):
                    nMatchValue = this.GetMatchMW(strMWUnitType);
                    break;
                default:
                    break;
            }

            return (nMatchValue);
        }

        public double GetMatchMW(string strMWUnitType)
        {
            // normally - get point that is Documenting's & Lanes's conversion of units and then perhaps take log
            //      if units would permit...
            double nReturnMW = 0.0f;

            // MATCH_BY_RF equals 1, which is the same as MW_BAND, so this reads the band's own MW
            // estimate.
            if (this.m_nMolecularWeight[(int)eMatchType.MATCH_BY_RF] == -1)
            {
                return (0.0f);
            }

            // For pI units the value is returned as is. All other units return the log of the
            // converted MW, so zero is rejected before the log is taken.
            if (strMWUnitType == "pI (Ascending)" || strMWUnitType == "pI (Descending)")
            {
                // for pI - return the actual pI (not its log)
                nReturnMW = this.m_nMolecularWeight[(int)eMatchType.MATCH_BY_RF];
            }
            else
            {
                if (this.m_nMolecularWeight[(int)eMatchType.MATCH_BY_RF] == 0.0f)
                {
                    return (0.0f);
                }
                // Narrowing to float loses precision in the factor.
                float fConversionFactor = (float)GetConversionFactor(strMWUnitType);
                nReturnMW = Math.Log(fConversionFactor * m_nMolecularWeight[(int)eMatchType.MATCH_BY_RF]);
            }

            return (nReturnMW);
        }

        /// <summary>
        /// Indicates whether this band is the anchor of a reference lane/standard
        /// that it is attached to (if it is an RBand/CDBandMatchingBand; always false for UBand/CUBandMatchingBand).
        /// This does NOT indicate whether this band is a member of a reference set.
        /// On the Reference page, User Standards have an Anchor band,
        /// and this Anchor band's number and MW are used as the conversion parameters
        /// for reference molecual weight assignment (lnMW=c1-c2(bandNum).
        /// If you don't have a user standard, you have to explicitly mark the band as an Anchor band for each reference lane.
        /// </summary>
        /// <returns>true if this is an RBand/CDBandMatchingBand and is the known MW/band number anchor band of its reference lane</returns>
        public bool IsRefBand()
        {
            return m_bIsRefBand;
        }

        /// <summary>
        /// Clears the "edited" flag for this Station band so that it is not longer considered an inherited match.
        /// </summary>
        public void ClearMatches()
        {
            SetRefBandNum(CMatchingBand.UNMATCHED);
            SetMatched(NOT_MATCHED);
            SetMatchEdited(false);
        }

        /// <summary>
        /// Only reference bands are converted from their stored unit. Other bands use a factor of
        /// 1.
        /// </summary>
        public double GetConversionFactor(string MWUnitType)
        {
            double nFactor = 1.0f;
            if (m_bIsRefBand == true)
            {
                nFactor = GetUnitsConversionFactor(m_strRefMWUnitType, MWUnitType);
            }

            return nFactor;
        }


        /// <summary>
        /// We have 3 basic types of unit systems we work with:
        /// 
        /// MW, Kda, MWKilo
        ///     MW: in Daltons in Kda.  1 Kda = 1.0E3 MW.
        /// 
        /// BP, Kb
        ///     Date is in BPs and KBs.  1 Kb = 1.0E3 BP.
        /// 
        /// B, Kb
        ///     Data is in Bases and Kb.  1 Kb = 1.0E3  B.
        /// </summary>
        public static bool IsUnitsConversionPossible(string strMWUnits1, string strMWUnits2)
        {
            // Only conversions within the same family are allowed. Any other pair falls back to a
            // factor of 1.
            if(strMWUnits1 == strMWUnits2)
            {
                return true;
            }

            // We need to see if MW to KMW, higher to lower unit, or KMW to MW, lower to higher unit
            if ((strMWUnits1 == "Molecular Weight" || strMWUnits1 == "Molecular Weight(kd)" || strMWUnits1 == "Molecular Weight (kDa)") &&
                (strMWUnits2 == "Molecular Weight" || strMWUnits2 == "Molecular Weight(kd)" || strMWUnits2 == "Molecular Weight (kDa)"))
            {
                return(true);
            }

            // We need to see if BP to KBP, higher to lower unit, or KBP to BP, lower to higher unit
            if ((strMWUnits1 == "Base Pairs" || strMWUnits1 == "Base Pairs(kb)" || strMWUnits1 == "Base Pairs (kb)") &&
                (strMWUnits2 == "Base Pairs" || strMWUnits2 == "Base Pairs(kb)" || strMWUnits2 == "Base Pairs (kb)"))
            {
                return(true);
            }

            // We need to see if B to KB, higher to lower unit, or KB to B, lower to higher unit
            if((strMWUnits1 == "Bases" || strMWUnits1 == "Bases(kb)" || strMWUnits1 == "Bases (kb)") &&
                (strMWUnits2 == "Bases" || strMWUnits2 == "Bases(kb)" || strMWUnits2 == "Bases (kb)"))
            {
                return(true);
            }
            return(false);
        }

        /// <summary>
        /// From/To Operation to get the conversion factors of units
        /// 
        ///     Kd --> Da
        ///     KBP --> BP
        ///     KB --> B
        ///     Da --> Kd
        ///     BP --> KBP
        ///     B --> KB
        /// </summary>
        public static double GetUnitsConversionFactor(string strMWUnitsFrom, string strMWUnitsTo)
        {
            double fConversionFactor = 1.0f;

            // First we will try the Kd-KDa conversions

            if (!IsUnitsConversionPossible(strMWUnitsFrom, strMWUnitsTo))
            {
                return (1.0f);
            }

            // Both spellings of each kilo unit ("(kDa)"/"(kb)" with a space, "(kd)"/"(kb)" without)
            // are accepted here and in IsUnitsConversionPossible.
            if (strMWUnitsFrom == "Molecular Weight" && (strMWUnitsTo == "Molecular Weight (kDa)" || strMWUnitsTo == "Molecular Weight(kd)"))
            {
                fConversionFactor = 1.0E-3;
            }
            else if ((strMWUnitsFrom == "Molecular Weight (kDa)" || strMWUnitsFrom == "Molecular Weight(kd)") && strMWUnitsTo == "Molecular Weight")
            {
                fConversionFactor = 1.0E3f;
            }

            // The three families are mutually exclusive, so at most one of these blocks changes
            // the factor.
            if (strMWUnitsFrom == "Base Pairs" && (strMWUnitsTo == "Base Pairs (kb)" || strMWUnitsTo == "Base Pairs(kb)"))
            {
                fConversionFactor = 1.0E-3;
            }
            else if ((strMWUnitsFrom == "Base Pairs (kb)" || strMWUnitsFrom == "Base Pairs(kb)") && strMWUnitsTo == "Base Pairs")
            {
                fConversionFactor = 1.0E3f;
            }

            if (strMWUnitsFrom == "Bases" && (strMWUnitsTo == "Bases (kb)" || strMWUnitsTo == "Bases(kb)"))
            {
                fConversionFactor = 1.0E-3;
            }
            else if ((strMWUnitsFrom == "Bases (kb)" || strMWUnitsFrom == "Bases(kb)") && strMWUnitsTo == "Bases")
            {
                fConversionFactor = 1.0E3f;
            }

            return (fConversionFactor);
        }//GetUnitsConversionFactor
    }
}
