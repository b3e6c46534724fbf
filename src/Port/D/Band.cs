/*
 * Models one gel band within a channel lane, on top of the CMatchingBand base. It keeps the band's
 * own measures (raw, background, Gaussian, calibrated and normalised volumes, width at half
 * maximum, coordinates, name, PID and value-type codes). GetSize combines these with peak values
 * and with percentages from the channel's band collection. SetRawVolume and SetGaussianVolume mark
 * the calibrated volume as absent with -1.0, and CalcNormVolume tests that marker to choose which
 * volume to scale. The remaining methods convert the matched state, the quantity-band state and
 * the value types to and from the strings shown in the GUI.
 */
using System.Numerics;

namespace CALTADEX.Port.D
{
    class Band : CMatchingBand
    {

        #region Attributes

        /// <summary>
        /// Codes stored in mw_value_type and quant_value_type. GetTypeAsString shows INTERPOLATED
        /// as "Normal", and GetTypeFromString maps any unknown string back to INTERPOLATED.
        /// </summary>
        public const int INTERPOLATED   = 0;
        public const int ENTERED        = 1;
        public const int EXTRAPOLATED   = 2;

        /// <summary>
        /// Attribute identifiers. The numbering jumps from BACKGR = 20 to BAND_LANE_NUM = 23, so 21
        /// and 22 are not used.
        /// </summary>
        public const int BAND_INDEX     = 0;
        public const int BAND_VOLUME    = 1;
        public const int LANE_POSITION  = 2;
        public const int BAND_AREA      = 3;
        public const int BAND_PER       = 4;
        public const int COORD          = 5;
        public const int LANE_PER       = 6;
        public const int MOLE_WEIGHT    = 7;
        public const int PEAK_HEIGHT    = 8;
        public const int PEAK_BACKGR    = 9;
        public const int RF_MEAS        = 10;
        public const int BAND_NAME      = 11;
        public const int BAND_PID       = 12;
        public const int RAW_VOL_BACKGR = 13;
        public const int NORM_VOL       = 14;
        public const int CALIB_VOL      = 15;
        public const int CALIB_CURVE    = 16;
        public const int BAND_PER_CALIB = 17;
        public const int BAND_PER_NORM  = 18;
        public const int GAUSSIAN_VOLUME = 19;
        public const int BACKGR          = 20;
        public const int BAND_LANE_NUM  = 23;
        public const int COORDINATE_X   = 24;
        public const int COORDINATE_Y   = 25;
        public const int BAND_CHANNEL   = 26;
        public const int GROUP_AVERAGE  = 27;
        public const int GROUP_DIFF     = 28;
        public const int GROUP_STD_DEV  = 29;
        public const int GROUP_CONF     = 30;
        public const int GROUP_PVALUE   = 31;
        public const int BAND_WIDTH = 32;
        public const int BAND_WIDTH_HALF_MAX = 33;
        public const int POSITION_MM = 34;
        public const int POSITION_INCH = 35;

        // for m_nVolumeCalc
        public const int VC_RAW                  = 0;
        public const int VC_RAW_PLUS_BACK        = 1;
        public const int VC_CALIBRATED           = 2;
        public const int VC_NORMALISED           = 3;
        /// <summary>
        /// VC_NONE has no case in GetSize, so asking for it always returns 0.0.
        /// </summary>
        public const int VC_NONE                 = 4;
        // for size calc
        public const int BSC_VOL                   = 0;
        /// <summary>
        /// GetSize handles only BSC_VOL, BSC_BAND_PERC, BSC_LANE_PERC, BSC_PEAK_HEIGHT,
        /// BSC_PEAK_HEIGHT_PLUS_BACK and BSC_GAUSSIAN_VOL. Any other code here gives 0.0.
        /// </summary>
        public const int BSC_BAND_PERC             = 1;
        public const int BSC_LANE_PERC             = 2;
        public const int BSC_PEAK_HEIGHT           = 3;
        public const int BSC_PEAK_HEIGHT_PLUS_BACK = 4;
        public const int BSC_NONE                  = 5;
        public const int BSC_USE                   = 6;
        public const int BSC_VOL_PLUS_BACK         = 7;
        public const int BSC_CAL_VOL               = 8;
        public const int BSC_NORM_VOL              = 9;
        public const int BSC_AREA                  = 10;
        public const int BSC_BAND_PERC_CAL         = 11;
        public const int BSC_BAND_PERC_NORM        = 12;
        public const int BSC_GAUSSIAN_VOL          = 13;

        /// <summary>
        /// RawVolume and GaussVolume are alternative measured volumes. GetRawVolume's default path
        /// prefers GaussVolume whenever it is nonzero.
        /// </summary>
        private double RawVolume;
        private double RawVolBackgr;
        /// <summary>
        /// -1.0 here means no calibrated value. SetRawVolume and SetGaussianVolume store that
        /// marker, while the constructors start from 0.0 instead.
        /// </summary>
        private double CalVolume;
        private double NormVolume;
        private double GaussVolume;
        private double WidthHalfMax;
        private int XCoord;
        private int YCoord;
        private string Name;
        private string PID;

        private bool m_bEditingName;

        /// <summary>
        /// Percentage sizes in GetSize are read through this channel's m_pBands collection.
        /// GetBandsLane and GetChannelNumber return null or -1 when it is null.
        /// </summary>
        private CChannelLane m_pChannel;
        private int mw_value_type;          // for manual band editing
        private int quant_value_type;       // for manual band editing
        /// <summary>
        /// Quantity-band state: 0 Normal, 1 Selected, 2 Quantity Set, following the string
        /// conversions further down.
        /// </summary>
        private int TLQuantityBand;

        #endregion

        //************* Set attribute values ***************

        public void SetCalVolume(double new_vol)
        {
          // Storing any value other than -1.0 makes CalcNormVolume scale this calibrated value
          // rather than the raw one.
          CalVolume = new_vol;
        }

        public void SetNormVolume(double new_vol)
        {
          NormVolume = new_vol;
        }

        public void SetRawVolBackgr(double new_backgr)
        {
          RawVolBackgr = new_backgr;
        }

        public void SetXCoord(int new_pos)
        {
          XCoord = new_pos;
        }

        public void SetYCoord(int new_pos)
        {
          YCoord = new_pos;
        }

        public void SetMWValueType(int new_val)
        {
          mw_value_type = new_val;
        }

        public void SetQuantValueType(int new_val)
        {
          quant_value_type = new_val;
        }

        public void SetName(string new_name)
        {
          Name = new_name;
        }

        public void SetPID(string new_pid)
        {
          PID = new_pid;
        }

        //********* Get attribute values **********

        public double GetCalVolume()
        {
          return CalVolume;
        }

        public double GetNormVolume()
        {
          return NormVolume;
        }

        public double GetRawVolBackgr()
        {
          return RawVolBackgr;
        }

        public int GetXCoord()
        {
          return XCoord;
        }

        public int GetYCoord()
        {
          return YCoord;
        }

        public int GetMWValueType()
        {
          return mw_value_type;
        }

        public int GetQuantValueType()
        {
          return quant_value_type;
        }

        public string GetName()
        {
          return Name;
        }

        public string GetPID()
        {
          return PID;
        }

        public void SetQuantityBand(int bVal)
        {
          TLQuantityBand = bVal;
        }

        public int GetQuantityBand()
        {
          return TLQuantityBand;
        }

        //******* Empty stubs for functions (TLBAND) *******

        public void SetManuallyAdded() { }
        public void SetLeftEdgeMoved() { }
        public void SetRightEdgeMoved() { }
        // Width of the band at half of it's height (MW)
        public double GetWidthHalfMax() { return WidthHalfMax; }

        //***********************************************************

        public Band(CChannelLane pCurChannel, int nPositionInArray = -1) : base(pCurChannel, nPositionInArray, false, "")
        {
          // A new band starts with no name or PID, every volume at 0.0 and both value types
          // INTERPOLATED.
          m_pChannel      = pCurChannel;
          Name            = "";
          PID             = "";
          mw_value_type   = INTERPOLATED;
          quant_value_type= INTERPOLATED;
          RawVolume       = 0.0;
          RawVolBackgr    = 0.0;
          CalVolume       = 0.0;
          GaussVolume     = 0.0;
          WidthHalfMax    = 0.0;
          NormVolume      = 0.0;
          XCoord          = 0;
          YCoord          = 0;
          TLQuantityBand  = 0;
          m_bEditingName  = false;
        }

        //***********************************************************

        public Band(CChannelLane pCurChannel, Band pRefBand, int nPositionInArray = -1) : base(pCurChannel, pRefBand, nPositionInArray)
        {
          // Volumes, name, PID and both value types come from pRefBand. Coordinates, quantity-band
          // state and the editing flag are reset, and the band belongs to the new channel, not to
          // pRefBand's.
          m_pChannel      = pCurChannel;
          XCoord          = 0;
          YCoord          = 0;
          TLQuantityBand  = 0;

          // exch band data
          CalVolume       = pRefBand.CalVolume;
          RawVolume       = pRefBand.RawVolume;
          GaussVolume     = pRefBand.GaussVolume;
          WidthHalfMax    = pRefBand.WidthHalfMax;
          NormVolume      = pRefBand.NormVolume;
          RawVolBackgr    = pRefBand.RawVolBackgr;
          Name            = pRefBand.Name;
          PID             = pRefBand.PID;
          mw_value_type   = pRefBand.mw_value_type;
          quant_value_type= pRefBand.quant_value_type;
          m_bEditingName  = false;

        }

        //***********************************************************

        public Band(CChannelLane pRefChannel, CMatchingBand pBand, int nPositionInArray = -1) : base(pRefChannel, pBand, nPositionInArray)
        {
            // Only the base-class matching data comes from pBand. Every Band-specific field is
            // reset exactly as in the first constructor.
            m_pChannel      = pRefChannel;
            Name            = "";
            PID             = "";
            mw_value_type   = INTERPOLATED;
            quant_value_type= INTERPOLATED;
            RawVolume       = 0.0;
            RawVolBackgr    = 0.0;
            CalVolume       = 0.0;
            GaussVolume     = 0.0;
            WidthHalfMax    = 0.0;
            NormVolume      = 0.0;

            XCoord          = 0;
            YCoord          = 0;
            TLQuantityBand  = 0;

            TLQuantityBand  = 0;
            m_bEditingName  = false;
        }


        //***********************************************************

        public Lane GetBandsLane()
        {
            if (m_pChannel != null)
            {
                return (m_pChannel.m_pLane);
            }
            return (null);
        }

        public int GetCalibCurveNumber(int nChannelNum)
        {
          // Returns -1 whatever channel number is passed.
          return(-1);
        }
        
        // actual band stuff

        public void CalcNormVolume(double ratio)
        {
          // Example: CalVolume 200 with ratio 1.5 gives NormVolume 300. After SetRawVolume or
          // SetGaussianVolume, the -1.0 marker sends control to the else branch, so a Gaussian
          // volume of 80 with ratio 1.5 gives 120. A band never given a measurement keeps
          // CalVolume 0.0, so its NormVolume becomes 0.
          if (CalVolume != -1.0)                    // if we have a value for the quantity from calibration...
          {
            NormVolume = CalVolume * ratio;
          }
          else
          {
            NormVolume = (GetRawVolume() * ratio);  // normalise the raw value
          }
        }

        public void SetRawVolume(double new_vol)
        {
            RawVolume = new_vol;
            // A new raw measurement discards any calibrated value, and CalcNormVolume then falls
            // back to GetRawVolume.
            CalVolume = -1.0;

        }

        public void SetGaussianVolume(double new_vol, double width)
        {
            GaussVolume = new_vol;
            WidthHalfMax = width;
            // This also clears calibration. GetRawVolume's default path will then return this
            // Gaussian value whenever it is nonzero.
            CalVolume = -1.0;

        }

        public double GetRawVolume(int volume_type = VC_RAW)
        {
            // VC_RAW_PLUS_BACK (1) returns the stored raw volume as it is, with RawVolBackgr not
            // added. VC_CALIBRATED (2) returns GaussVolume, not CalVolume. Every other type,
            // including the default VC_RAW, returns GaussVolume if nonzero, else RawVolume. For
            // example, Gauss 0.0 and raw 50 gives 50.
            switch (volume_type)
            {
                case VC_RAW_PLUS_BACK: return RawVolume;
                case VC_CALIBRATED: return GaussVolume;

                default:
                    if (GaussVolume != 0.0)
                        return GaussVolume;
                    else
                        return RawVolume;
            }
        }

        public double GetSize(int nSizeType, int nVolumeType)
        {
            double fSize = 0.0;

            // The outer switch picks the volume calculation and the inner test picks the size. Any
            // combination without a case leaves fSize at 0.0.
            switch (nVolumeType)
            {
                case VC_RAW:            //raw
                    switch (nSizeType)
                    {
                        // The literals 1 and 2 passed to GetRawVolume select its VC_RAW_PLUS_BACK
                        // and VC_CALIBRATED branches, giving RawVolume and GaussVolume.
                        case BSC_VOL: fSize = GetRawVolume(1); break;
                        case BSC_PEAK_HEIGHT: fSize = GetPeakHeight(); break;
                        case BSC_PEAK_HEIGHT_PLUS_BACK: fSize = GetPeakHeight() + GetPeakBackgr(); break;
                        case BSC_GAUSSIAN_VOL: fSize = GetRawVolume(2); break;
                        // GetBandPer gets 0 here, 1 in the calibrated branch and 2 in the
                        // normalised branch, matching the volume-calculation codes.
                        case BSC_BAND_PERC: fSize = m_pChannel.m_pBands.GetBandPer(this, 0); break;
                        case BSC_LANE_PERC: fSize = m_pChannel.m_pBands.GetLanePer(this); break;
                    }
                    break;
                case VC_RAW_PLUS_BACK:            //raw + backgr
                    // Example: RawVolume 100 and RawVolBackgr 20 give 120. Every size type other
                    // than BSC_VOL gives 0.0 here.
                    if (nSizeType==BSC_VOL) fSize = GetRawVolume(1) + GetRawVolBackgr();
                    break;
                case VC_CALIBRATED:            //calibrated
                    if (nSizeType==BSC_VOL)
                        fSize = GetCalVolume();
                    else if (nSizeType==BSC_BAND_PERC)
                        fSize = m_pChannel.m_pBands.GetBandPer(this, 1);
                    break;
                case VC_NORMALISED:            //normalised
                    if (nSizeType==BSC_VOL)
                        fSize = GetNormVolume();
                    else if (nSizeType==BSC_BAND_PERC)
                        fSize = m_pChannel.m_pBands.GetBandPer(this, 2);
                    break;
            }
            return fSize;
        }

        //
        // True if the user is currently trying to change the band's name.
        //

        public bool GetIsEditing()
        {
          return(m_bEditingName);
        }

        public void SetIsEditing(bool bIsEditing)
        {
          m_bEditingName = bIsEditing;
        }

        public int GetChannelNumber()
        {
          // Returns -1 when the band has no channel.
          if (m_pChannel!=null)
          {
            return(m_pChannel.GetChannelNum());
          }
          return(-1);
        }

        // GUI support functions

        public string GetMatchedAsString()
        {
          // Every code other than 0 and 1 reads as "Unmatched".
          switch (m_nMatched)
          {
            case 0:
              return("Not Matched");

            case 1:
              return("Matched");

            default:
              return("Unmatched");
          }
        }

        //
        // Set the value of the band's Matched attribute from a string.
        //

        public void GetMatchedFromString(string matchString)
        {
          // The reset comes first, so an unrecognised string leaves the band at UNMATCHED. The
          // explicit "Unmatched" branch sets that same value.
          m_nMatched = UNMATCHED;

          if (matchString=="Unmatched")
          {
              m_nMatched = UNMATCHED;
          }
          else if (matchString=="Not Matched")
          {
              m_nMatched = 0;
          }
          else if (matchString=="Matched")
          {
              m_nMatched = 1;
          }
        }

        //
        // Returns the band's Quantity Band attribute as string.
        //

        public string GetQuantityBandAsString()
        {

          // Unknown codes display as "Normal", just like 0.
          switch (TLQuantityBand)
          {
            case 0:
              return("Normal");

            case 1:
              return("Selected");

            case 2:
              return("Quantity Set");

            default:
              return("Normal");
          }
        }

        //
        // Set the value of the band's Quantity Band attribute from a string.
        //

        public void GetQuantityBandFromString(string quantString)
        {
          // The reset comes first, so an unrecognised string yields 0, the Normal state.
          TLQuantityBand = 0;

          if (quantString =="Normal")
          {
            TLQuantityBand = 0;
          }
          else if (quantString=="Selected")
          {
              TLQuantityBand = 1;
          }
          else if (quantString=="Quantity Set")
          {
              TLQuantityBand = 2;
          }
        }

        //
        // Return a band's type as a string.
        //

        public string GetTypeAsString(int valueType)
        {
          // Used for both mw_value_type and quant_value_type. Out-of-range values display as
          // "Normal".
          switch (valueType)
          {
            case INTERPOLATED:
              return("Normal");

            case ENTERED:
              return("Entered");

            case EXTRAPOLATED:
              return("Extrapolated");

            default:
              return("Normal");
          }
        }

        //
        // Set a band's type from a string.
        //

        public int GetTypeFromString(string typeString)
        {
          // Returns the code rather than storing it, so the caller decides which type field
          // receives it. Unknown strings give INTERPOLATED, the same as "Normal", so
          // GetTypeAsString output always converts back to a valid code.
          if (typeString=="Normal")
          {
              return INTERPOLATED;
          }
          else if (typeString=="Entered")
          {
              return ENTERED;
          }
          else if (typeString=="Extrapolated")
          {
              return EXTRAPOLATED;
          }

          return(INTERPOLATED);
        }

    }
}
