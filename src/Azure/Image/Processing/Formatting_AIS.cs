/*
 * Turns the per-channel acquisition settings held by an ImageInfoAIS into display strings and
 * writes them, along with several raw fields, into a string-keyed metadata dictionary. The static
 * populate method builds one Formatting_AIS around the image info, which wraps it in an AD record,
 * and then reads each formatted property in turn. Each property checks that ActiveDocument and its
 * ImageInfo exist, then picks a multi-channel or single-channel layout from AD's static flags.
 * Numeric codes are turned into names by private helpers that search the shared option tables
 * first and fall back to built-in names. Unset values show as "--" inside multi-channel strings,
 * and as an empty string when nothing at all is set.
 */
using System;
using System.Collections.Generic;


namespace Azure.Image.Processing
{
    /// <summary>
    /// Read-only formatter over one image's info; it holds no state besides ActiveDocument, so each
    /// property getter recomputes its string from the current ImageInfo on every read.
    /// </summary>
    public class Formatting_AIS
    {
        /// <summary>
        /// Wraps the given info in an AD record, so ActiveDocument is non-null after construction;
        /// the getters still return empty strings when the wrapped ImageInfo is null.
        /// </summary>
        public Formatting_AIS(ImageInfoAIS inf)
        {
            ActiveDocument = new AD(inf);
        }
        /// <summary>
        /// Init-only, so it can be replaced in an object initializer but not after construction;
        /// every getter below guards against it or its ImageInfo being null.
        /// </summary>
        public AD? ActiveDocument { get; init; }

        #region private static methods

        /// <summary>
        /// Splits seconds into whole minutes, leftover whole seconds and rounded milliseconds, and
        /// concatenates only the nonzero parts with no separators; e.g. 75.25 gives 1 minute, 15
        /// seconds and 250 ms, so "1m15s250ms".
        /// </summary>
        private static string GetFormattedExposureTime(double dExposureTime)
        {
            // Minutes are not wrapped into hours, so 3700 seconds yields "61m40s".
            int nMinute = (int)Math.Floor(dExposureTime / 60);
            int nSecond = (int)Math.Floor(dExposureTime % 60);
            // Adding 0.5 ms before the floor rounds to the nearest millisecond, and % 1000 keeps
            // only the sub-second remainder; e.g. 0.0004 s becomes floor(0.9) = 0, so no ms part.
            int nMillisecond = (int)Math.Floor(((dExposureTime * 1000) + 0.5) % 1000);
            string stringMinute = (nMinute > 0) ? string.Format("{0}m", nMinute) : string.Empty;
            string stringSecond = (nSecond > 0) ? string.Format("{0}s", nSecond) : string.Empty;
            string stringMillisecond = (nMillisecond > 0) ? string.Format("{0}ms", nMillisecond) : string.Empty;

            // When every part is zero, as for an input of 0, the result is empty rather than
            // "0ms"; callers in this class only pass positive exposures.
            if (!string.IsNullOrEmpty(stringMinute) || !string.IsNullOrEmpty(stringSecond) || !string.IsNullOrEmpty(stringMillisecond))
                return string.Format("{0}{1}{2}", stringMinute, stringSecond, stringMillisecond);
            else
                return string.Empty;
        }

        /// <summary>
        /// Resolves a filter position to a display name; the loop has no break, so when several
        /// table entries share a position the last one wins.
        /// </summary>
        private static string GetFormattedFilterTypeDN(int filterPosition)
        {
            string filterTypeDN = string.Empty;
            FilterWheelType[] fwoptions = FilterWheelType.FilterWheelOptions;
            // The option table can be null, in which case only the built-in names below can supply
            // a result.
            if (null != fwoptions)
            {
                for (int i = 0; i < fwoptions.Length; i++)
                {
                    if (fwoptions[i].Position == filterPosition)
                    {
                        filterTypeDN = fwoptions[i].DisplayName;
                    }
                }
            }
            // The built-in names are used only when the table gave nothing and the position is
            // positive; position 0, and positions above 7 that the table lacks, return an empty
            // string.
            if (string.IsNullOrEmpty(filterTypeDN) && filterPosition > 0)
            {
                switch (filterPosition)
                {
                    case 1:
                        filterTypeDN = "--";
                        break;
                    case 2:
                        filterTypeDN = "595nm (Orange EM)";
                        break;
                    case 3:
                        filterTypeDN = "513nm (Green EM)";
                        break;
                    case 4:
                        filterTypeDN = "572nm (Yellow EM)";
                        break;
                    case 5:
                        filterTypeDN = "684nm (FarRed EM)";
                        break;
                    case 6:
                        filterTypeDN = "710nm (IR700 EM)";
                        break;
                    case 7:
                        filterTypeDN = "832nm (IR800 EM)";
                        break;
                    default:
                        break;
                }
            }
            return filterTypeDN;
        }

        /// <summary>
        /// Resolves a light-source code to a display name; unlike the filter lookup this breaks on
        /// the first match, so the earliest table entry with that code wins.
        /// </summary>
        private static string GetFormattedLightSourceDN(int lightCode)
        {
            string lightSourceDN = string.Empty;

            var lightoptions = LightType.LightingTypeOptions;
            if (null != lightoptions)
            {
                for (int i = 0; i < lightoptions.Length; i++)
                {
                    if (lightoptions[i].LightCode == lightCode)
                    {
                        lightSourceDN = lightoptions[i].DisplayName;
                        break;
                    }
                }
            }

            // Built-in names cover codes 0 through 15, so code 0 resolves to "ECL" here; any other
            // code missing from the table returns an empty string.
            if (string.IsNullOrEmpty(lightSourceDN))
            {
                switch (lightCode)
                {
                    case 0:
                        lightSourceDN = "ECL";
                        break;
                    case 1:
                        lightSourceDN = "302nm (Trans UV)";
                        break;
                    case 2:
                        lightSourceDN = "365nm (Trans UV)";
                        break;
                    case 3:
                        lightSourceDN = "628nm (Red LED)";
                        break;
                    case 4:
                        lightSourceDN = "524nm (Green LED)";
                        break;
                    case 5:
                        lightSourceDN = "472nm (Blue LED)";
                        break;
                    case 6:
                        lightSourceDN = "658nm (IR700 Laser)";
                        break;
                    case 7:
                        lightSourceDN = "784nm (IR800 Laser)";
                        break;
                    case 8:
                        lightSourceDN = "Epi Blue";
                        break;
                    case 9:
                        lightSourceDN = "White";
                        break;
                    case 10:
                        lightSourceDN = "UV302+365nm";
                        break;
                    case 11:
                        lightSourceDN = "red LED";
                        break;
                    case 12:
                        lightSourceDN = "green LED";
                        break;
                    case 13:
                        lightSourceDN = "blue LED";
                        break;
                    case 14:
                        lightSourceDN = "Trans White Table";
                        break;
                    case 15:
                        lightSourceDN = "Trans Visible (Orange Tray)";
                        break;
                    default:
                        break;
                }
            }
            return lightSourceDN;
        }

        /// <summary>
        /// Returns an empty string unless the position exists in the aperture table; position 1
        /// becomes "Max." and any other match becomes an italic f, "1:" and the entry's FStop, e.g.
        /// FStop 4 gives "𝑓1:4".
        /// </summary>
        private static string GetApertureFStop(int nAperture)
        {
            string fstop = string.Empty;
            ApertureType[] apertureTypeOptions = ApertureType.ApertureTypeOptions;
            {
                if (null != apertureTypeOptions)
                {
                    for (int i = 0; i < apertureTypeOptions.Length; i++)
                    {
                        if (apertureTypeOptions[i].Position == nAperture)
                        {
                            if (nAperture == 1)
                            {
                                fstop = "Max.";
                            }
                            else
                            {
                                fstop = string.Format("𝑓{0}:{1}", 1, apertureTypeOptions[i].FStop);
                            }
                            break;
                        }
                    }
                }
            }
            return fstop;
        }
        #endregion

        #region public properties
        /// <summary>
        /// Produces " / "-separated exposure times in R, G, B order plus a gray value for
        /// four-channel images, or one formatted time for a single-channel image.
        /// </summary>
        public string FormattedExposureTime
        {
            get
            {
                string strResult = string.Empty;
                if (null != ActiveDocument && null != ActiveDocument.ImageInfo)
                {
                    // Multiple gray channels share this slash layout with RGB; unlike the other
                    // properties, this one has no CH labels.
                    if (AD.IsRgbImage || AD.IsMultipleGrayChannels)
                    {
                        double dRedExp = ActiveDocument.ImageInfo.RedChannel.Exposure;
                        double dGreenExp = ActiveDocument.ImageInfo.GreenChannel.Exposure;
                        double dBlueExp = ActiveDocument.ImageInfo.BlueChannel.Exposure;
                        double dGrayExp = ActiveDocument.ImageInfo.GrayChannel.Exposure;

                        // All four exposures being exactly zero means nothing was recorded, so the
                        // whole field is empty instead of "-- / -- / --".
                        if (dRedExp == 0 && dGreenExp == 0 && dBlueExp == 0 && dGrayExp == 0)
                            return string.Empty;

                        // Non-positive channels show "--"; e.g. red 1.5, green 0, blue 2 on a
                        // three-channel image gives "1s500ms / -- / 2s".
                        string ssRedExp = (dRedExp > 0) ? GetFormattedExposureTime(dRedExp) : "--";
                        string ssGreenExp = (dGreenExp > 0) ? string.Format(" / {0}", GetFormattedExposureTime(dGreenExp)) : " / --";
                        string ssBlueExp = (dBlueExp > 0) ? string.Format(" / {0}", GetFormattedExposureTime(dBlueExp)) : " / --";
                        string ssGrayExp = string.Empty;
                        // The gray slot is appended only for four-channel images, so a nonzero
                        // gray exposure alone on a three-channel image still prints "-- / -- /
                        // --".
                        if (AD.Is4ChannelImage)
                            ssGrayExp = (dGrayExp > 0) ? string.Format(" / {0}", GetFormattedExposureTime(dGrayExp)) : " / --";
                        strResult = string.Format("{0}{1}{2}{3}", ssRedExp, ssGreenExp, ssBlueExp, ssGrayExp);
                    }
                    else
                    {
                        // A zero or negative single-channel exposure leaves the result empty.
                        if (ActiveDocument.ImageInfo.MixChannel.Exposure > 0)
                            strResult = GetFormattedExposureTime(ActiveDocument.ImageInfo.MixChannel.Exposure);
                    }
                }
                return strResult;
            }
        }
        /// <summary>
        /// Produces newline-separated labelled exposure types, one line per channel, or the single
        /// channel's type as stored.
        /// </summary>
        public string FormattedExposureType
        {
            get
            {
                string strResult = string.Empty;
                if (null != ActiveDocument && null != ActiveDocument.ImageInfo)
                {
                    if (AD.IsRgbImage)
                    {
                        string redExp = ActiveDocument.ImageInfo.RedChannel.ExposureType;
                        string greenExp = ActiveDocument.ImageInfo.GreenChannel.ExposureType;
                        string blueExp = ActiveDocument.ImageInfo.BlueChannel.ExposureType;
                        double dRedExp = ActiveDocument.ImageInfo.RedChannel.Exposure;
                        double dGreenExp = ActiveDocument.ImageInfo.GreenChannel.Exposure;
                        double dBlueExp = ActiveDocument.ImageInfo.BlueChannel.Exposure;

                        // Only the three colour exposures are checked, so an image where only gray
                        // has an exposure still returns empty here.
                        if (dRedExp == 0 && dGreenExp == 0 && dBlueExp == 0)
                            return string.Empty;

                        // A channel's exposure type is shown only if that channel has a positive
                        // exposure; otherwise its line reads "--".
                        string ssRedExpType = (dRedExp > 0) ? redExp : "--";
                        string ssGreenExpType = (dGreenExp > 0) ? greenExp : "--";
                        string ssBlueExpType = (dBlueExp > 0) ? blueExp : "--";
                        string ssGrayExpType = string.Empty;
                        if (AD.Is4ChannelImage)
                        {
                            string grayExp = ActiveDocument.ImageInfo.GrayChannel.ExposureType;
                            double dGrayExp = ActiveDocument.ImageInfo.GrayChannel.Exposure;
                            // The K line shows the stored gray exposure type as is, with no "--"
                            // substitution, even when the gray exposure is zero.
                            ssGrayExpType = string.Format("\nK: {0}", grayExp);
                        }

                        // Multiple gray channels are labelled CH1 to CH3; colour images use R, G
                        // and B.
                        if (AD.IsMultipleGrayChannels)
                            strResult = string.Format("CH1: {0}\nCH2: {1}\nCH3: {2}{3}", ssRedExpType, ssGreenExpType, ssBlueExpType, ssGrayExpType);
                        else
                            strResult = string.Format("R: {0}\nG: {1}\nB: {2}{3}", ssRedExpType, ssGreenExpType, ssBlueExpType, ssGrayExpType);
                    }
                    else
                    {
                        // The single-channel type is passed through without a fallback, so
                        // whatever the channel holds is returned.
                        strResult = ActiveDocument.ImageInfo.MixChannel.ExposureType;
                    }
                }
                return strResult;
            }
        }
        /// <summary>
        /// Produces newline-separated channel dye names, with "--" for empty names, or the single
        /// channel's dye name.
        /// </summary>
        public string FormattedDyeName
        {
            get
            {
                string strResult = string.Empty;
                if (null != ActiveDocument && null != ActiveDocument.ImageInfo)
                {
                    if (AD.IsRgbImage)
                    {
                        // The four-channel branch always uses R/G/B/K labels; the CH1 to CH3
                        // labelling is chosen only in the three-channel branch.
                        if (AD.Is4ChannelImage)
                        {
                            // Empty is returned only when every dye name is empty, so one named
                            // channel is enough to print all lines.
                            if (string.IsNullOrEmpty(ActiveDocument.ImageInfo.RedChannel.DyeName) &&
                                string.IsNullOrEmpty(ActiveDocument.ImageInfo.GreenChannel.DyeName) &&
                                string.IsNullOrEmpty(ActiveDocument.ImageInfo.BlueChannel.DyeName) &&
                                string.IsNullOrEmpty(ActiveDocument.ImageInfo.GrayChannel.DyeName))
                                return string.Empty;

                            string ssRedDN = !string.IsNullOrEmpty(ActiveDocument.ImageInfo.RedChannel.DyeName) ? ActiveDocument.ImageInfo.RedChannel.DyeName : "--";
                            string ssGreenDN = !string.IsNullOrEmpty(ActiveDocument.ImageInfo.GreenChannel.DyeName) ? ActiveDocument.ImageInfo.GreenChannel.DyeName : "--";
                            string ssBlueDN = !string.IsNullOrEmpty(ActiveDocument.ImageInfo.BlueChannel.DyeName) ? ActiveDocument.ImageInfo.BlueChannel.DyeName : "--";
                            string ssGrayDN = !string.IsNullOrEmpty(ActiveDocument.ImageInfo.GrayChannel.DyeName) ? "\nK: " + ActiveDocument.ImageInfo.GrayChannel.DyeName : "\nK: --";

                            strResult = string.Format("R: {0}\nG: {1}\nB: {2}{3}", ssRedDN, ssGreenDN, ssBlueDN, ssGrayDN);
                        }
                        else
                        {
                            if (string.IsNullOrEmpty(ActiveDocument.ImageInfo.RedChannel.DyeName) &&
                                string.IsNullOrEmpty(ActiveDocument.ImageInfo.GreenChannel.DyeName) &&
                                string.IsNullOrEmpty(ActiveDocument.ImageInfo.BlueChannel.DyeName))
                                return string.Empty;

                            string ssRedDN = !string.IsNullOrEmpty(ActiveDocument.ImageInfo.RedChannel.DyeName) ? ActiveDocument.ImageInfo.RedChannel.DyeName : "--";
                            string ssGreenDN = !string.IsNullOrEmpty(ActiveDocument.ImageInfo.GreenChannel.DyeName) ? ActiveDocument.ImageInfo.GreenChannel.DyeName : "--";
                            string ssBlueDN = !string.IsNullOrEmpty(ActiveDocument.ImageInfo.BlueChannel.DyeName) ? ActiveDocument.ImageInfo.BlueChannel.DyeName : "--";
                            if (AD.IsMultipleGrayChannels)
                                strResult = string.Format("CH1: {0}\nCH2: {1}\nCH3: {2}", ssRedDN, ssGreenDN, ssBlueDN);
                            else
                                strResult = string.Format("R: {0}\nG: {1}\nB: {2}", ssRedDN, ssGreenDN, ssBlueDN);
                        }
                    }
                    else
                    {
                        // An empty single-channel dye name leaves the result as an empty string.
                        if (!string.IsNullOrEmpty(ActiveDocument.ImageInfo.MixChannel.DyeName))
                            strResult = ActiveDocument.ImageInfo.MixChannel.DyeName;
                    }
                }
                return strResult;
            }
        }
        /// <summary>
        /// Produces newline-separated light-source names per channel, preferring each channel's
        /// stored excitation name over a lookup of its numeric code.
        /// </summary>
        public string FormattedLightSource
        {
            get
            {
                string strResult = string.Empty;

                if (null != ActiveDocument && null != ActiveDocument.ImageInfo)
                {
                    if (AD.IsRgbImage)
                    {
                        int redSource = ActiveDocument.ImageInfo.RedChannel.LightSource;
                        int greenSource = ActiveDocument.ImageInfo.GreenChannel.LightSource;
                        int blueSource = ActiveDocument.ImageInfo.BlueChannel.LightSource;
                        int graySource = ActiveDocument.ImageInfo.GrayChannel.LightSource;

                        // In the multi-channel layout a code of 0 counts as unset, so all codes
                        // being zero yields an empty field.
                        if (redSource == 0 && greenSource == 0 && blueSource == 0 && graySource == 0)
                            return string.Empty;

                        string ssRedLight = "--";
                        // Code 0 is still resolved for red when that channel is available and the
                        // image has multiple gray channels; the lookup then falls back to "ECL" if
                        // the table has no code 0.
                        if (redSource > 0 || (redSource == 0 && ActiveDocument.ImageInfo.IsRedChannelAvail && AD.IsMultipleGrayChannels))
                        {
                            ssRedLight = ActiveDocument.ImageInfo.RedChannel.ExcitationName;
                            if (string.IsNullOrEmpty(ssRedLight))
                                ssRedLight = GetFormattedLightSourceDN(redSource);
                        }

                        string ssGreenLight = "--";
                        // Green follows the same rule as red: a positive code, or code 0 on an
                        // available channel of a multiple-gray image.
                        if (greenSource > 0 || (greenSource == 0 && ActiveDocument.ImageInfo.IsGreenChannelAvail && AD.IsMultipleGrayChannels))
                        {
                            ssGreenLight = ActiveDocument.ImageInfo.GreenChannel.ExcitationName;
                            if (string.IsNullOrEmpty(ssGreenLight))
                                ssGreenLight = GetFormattedLightSourceDN(greenSource);
                        }

                        string ssBlueLight = "--";
                        // Blue has no code-0 exception, so a zero blue code always prints "--".
                        if (blueSource > 0)
                        {
                            ssBlueLight = ActiveDocument.ImageInfo.BlueChannel.ExcitationName;
                            if (string.IsNullOrEmpty(ssBlueLight))
                                ssBlueLight = GetFormattedLightSourceDN(blueSource);
                        }

                        string ssGrayLight = string.Empty;
                        // For four-channel images the K line is always added, and a gray code of 0
                        // is looked up rather than shown as "--".
                        if (AD.Is4ChannelImage)
                        {
                            ssGrayLight = ActiveDocument.ImageInfo.GrayChannel.ExcitationName;
                            if (string.IsNullOrEmpty(ssGrayLight))
                                ssGrayLight = string.Format("\nK: {0}", GetFormattedLightSourceDN(graySource));
                            else
                                ssGrayLight = string.Format("\nK: {0}", ssGrayLight);
                        }
                        // Multiple gray channels are labelled CH1 to CH3; colour images use R, G
                        // and B.
                        if (AD.IsMultipleGrayChannels)
                            strResult = string.Format("CH1: {0}\nCH2: {1}\nCH3: {2}{3}", ssRedLight, ssGreenLight, ssBlueLight, ssGrayLight);
                        else
                            strResult = string.Format("R: {0}\nG: {1}\nB: {2}{3}", ssRedLight, ssGreenLight, ssBlueLight, ssGrayLight);
                    }
                    else
                    {
                        // For a single channel, code 0 is not treated as unset; with no excitation
                        // name it resolves through the lookup like any other code.
                        strResult = ActiveDocument.ImageInfo.MixChannel.ExcitationName;
                        if (string.IsNullOrEmpty(strResult))
                            strResult = GetFormattedLightSourceDN(ActiveDocument.ImageInfo.MixChannel.LightSource);
                    }
                }
                return strResult;
            }
        }
        /// <summary>
        /// Produces newline-separated emission filter names per channel, preferring each channel's
        /// stored emission name and falling back to a lookup of its filter position.
        /// </summary>
        public string FormattedFilterType
        {
            get
            {
                string strResult = string.Empty;

                if (null != ActiveDocument && null != ActiveDocument.ImageInfo)
                {
                    if (AD.IsRgbImage)
                    {
                        if (AD.Is4ChannelImage)
                        {
                            // The all-zero test uses filter positions only, so stored emission
                            // names are not shown when every position is 0.
                            if (ActiveDocument.ImageInfo.RedChannel.FilterPosition == 0 &&
                                ActiveDocument.ImageInfo.GreenChannel.FilterPosition == 0 &&
                                ActiveDocument.ImageInfo.BlueChannel.FilterPosition == 0 &&
                                ActiveDocument.ImageInfo.GrayChannel.FilterPosition == 0)
                                strResult = string.Empty;
                            else
                            {
                                // With no emission name, position 0 prints "--"; a positive
                                // position that neither the table nor the built-in names know
                                // gives an empty slot, not "--".
                                string ssRedEM = ActiveDocument.ImageInfo.RedChannel.EmissionName;
                                if (string.IsNullOrEmpty(ssRedEM))
                                    ssRedEM = ActiveDocument.ImageInfo.RedChannel.FilterPosition > 0 ? GetFormattedFilterTypeDN(ActiveDocument.ImageInfo.RedChannel.FilterPosition) : "--";

                                string ssGreenEM = ActiveDocument.ImageInfo.GreenChannel.EmissionName;
                                if (string.IsNullOrEmpty(ssGreenEM))
                                    ssGreenEM = ActiveDocument.ImageInfo.GreenChannel.FilterPosition > 0 ? GetFormattedFilterTypeDN(ActiveDocument.ImageInfo.GreenChannel.FilterPosition) : "--";

                                string ssBlueEM = ActiveDocument.ImageInfo.BlueChannel.EmissionName;
                                if (string.IsNullOrEmpty(ssBlueEM))
                                    ssBlueEM = ActiveDocument.ImageInfo.BlueChannel.FilterPosition > 0 ? GetFormattedFilterTypeDN(ActiveDocument.ImageInfo.BlueChannel.FilterPosition) : "--";

                                string ssGrayEM = ActiveDocument.ImageInfo.GrayChannel.EmissionName;
                                if (string.IsNullOrEmpty(ssGrayEM))
                                    ssGrayEM = ActiveDocument.ImageInfo.GrayChannel.FilterPosition > 0 ? GetFormattedFilterTypeDN(ActiveDocument.ImageInfo.GrayChannel.FilterPosition) : "--";
                                // The gray value is prefixed with a newline and "K: " so it forms
                                // a fourth line after B.
                                ssGrayEM = string.Format("\nK: {0}", ssGrayEM);

                                strResult = string.Format("R: {0}\nG: {1}\nB: {2}{3}", ssRedEM, ssGreenEM, ssBlueEM, ssGrayEM);
                            }
                        }
                        else
                        {
                            // Three-channel images follow the same rules as the four-channel
                            // branch, minus the K line.
                            if (ActiveDocument.ImageInfo.RedChannel.FilterPosition == 0 &&
                                ActiveDocument.ImageInfo.GreenChannel.FilterPosition == 0 &&
                                ActiveDocument.ImageInfo.BlueChannel.FilterPosition == 0)
                                strResult = string.Empty;
                            else
                            {
                                string ssRedEM = ActiveDocument.ImageInfo.RedChannel.EmissionName;
                                if (string.IsNullOrEmpty(ssRedEM))
                                    ssRedEM = ActiveDocument.ImageInfo.RedChannel.FilterPosition > 0 ? GetFormattedFilterTypeDN(ActiveDocument.ImageInfo.RedChannel.FilterPosition) : "--";

                                string ssGreenEM = ActiveDocument.ImageInfo.GreenChannel.EmissionName;
                                if (string.IsNullOrEmpty(ssGreenEM))
                                    ssGreenEM = ActiveDocument.ImageInfo.GreenChannel.FilterPosition > 0 ? GetFormattedFilterTypeDN(ActiveDocument.ImageInfo.GreenChannel.FilterPosition) : "--";

                                string ssBlueEM = ActiveDocument.ImageInfo.BlueChannel.EmissionName;
                                if (string.IsNullOrEmpty(ssBlueEM))
                                    ssBlueEM = ActiveDocument.ImageInfo.BlueChannel.FilterPosition > 0 ? GetFormattedFilterTypeDN(ActiveDocument.ImageInfo.BlueChannel.FilterPosition) : "--";

                                // Multiple gray channels are labelled CH1 to CH3; colour images
                                // use R, G and B.
                                if (AD.IsMultipleGrayChannels)
                                    strResult = string.Format("CH1: {0}\nCH2: {1}\nCH3: {2}", ssRedEM, ssGreenEM, ssBlueEM);
                                else
                                    strResult = string.Format("R: {0}\nG: {1}\nB: {2}", ssRedEM, ssGreenEM, ssBlueEM);
                            }
                        }
                    }
                    else
                    {
                        // For a single channel only the filter position is used; the emission name
                        // is not consulted, and position 0 leaves the result empty.
                        if (ActiveDocument.ImageInfo.MixChannel.FilterPosition > 0)
                            strResult = GetFormattedFilterTypeDN(ActiveDocument.ImageInfo.MixChannel.FilterPosition);
                    }
                }
                return strResult;
            }
        }
        /// <summary>
        /// Produces " / "-separated aperture labels in R, G, B and optional gray order, or one
        /// label for a single channel.
        /// </summary>
        public string FormattedApertureType
        {
            get
            {
                string strResult = string.Empty;
                if (null != ActiveDocument && null != ActiveDocument.ImageInfo)
                {
                    if (AD.IsRgbImage)
                    {
                        int redAperture = ActiveDocument.ImageInfo.RedChannel.ApertureType;
                        int greenAperture = ActiveDocument.ImageInfo.GreenChannel.ApertureType;
                        int blueAperture = ActiveDocument.ImageInfo.BlueChannel.ApertureType;
                        int grayAperture = ActiveDocument.ImageInfo.GrayChannel.ApertureType;

                        // All four aperture positions being zero means unset, so the field is
                        // empty.
                        if (redAperture == 0 && greenAperture == 0 && blueAperture == 0 && grayAperture == 0)
                            return string.Empty;

                        // Non-positive positions print "--"; e.g. red 1, green 0 and blue at a
                        // table entry with FStop 2.8 gives "Max. / -- / 𝑓1:2.8".
                        string ssRedAperture = (redAperture > 0) ? GetApertureFStop(redAperture) : "--";
                        string ssGreenAperture = (greenAperture > 0) ? string.Format(" / {0}", GetApertureFStop(greenAperture)) : " / --";
                        string ssBlueAperture = (blueAperture > 0) ? string.Format(" / {0}", GetApertureFStop(blueAperture)) : " / --";
                        string ssGrayAperture = string.Empty;
                        // The gray slot is appended only for four-channel images.
                        if (AD.Is4ChannelImage)
                            ssGrayAperture = (grayAperture > 0) ? string.Format(" / {0}", GetApertureFStop(grayAperture)) : " / --";
                        strResult = string.Format("{0}{1}{2}{3}", ssRedAperture, ssGreenAperture, ssBlueAperture, ssGrayAperture);
                    }
                    else
                    {
                        // A non-positive single-channel position leaves the result empty.
                        if (ActiveDocument.ImageInfo.MixChannel.ApertureType > 0)
                            strResult = GetApertureFStop(ActiveDocument.ImageInfo.MixChannel.ApertureType);
                    }
                }
                return strResult;
            }
        }
        /// <summary>
        /// Looks up the image's tray type in the shared tray table; the loop has no break, so the
        /// last entry with a matching position wins, and no match gives an empty string.
        /// </summary>
        public string TrayTypeDN
        {
            get
            {
                string strResult = string.Empty;

                if (null != this)
                {
                    if (null != ActiveDocument && null != ActiveDocument.ImageInfo)
                    {
                        int trayType = ActiveDocument.ImageInfo.TrayType;
                        TrayType[] traytypeOptions = TrayType.TrayTypeOptions;
                        if (null != traytypeOptions)
                        {
                            for (int i = 0; i < traytypeOptions.Length; i++)
                            {
                                if (traytypeOptions[i].Position == trayType)
                                {
                                    strResult = traytypeOptions[i].DisplayName;
                                }
                            }
                        }
                    }
                }
                return strResult;
            }
        }
        /// <summary>
        /// Produces " / "-separated focus positions per channel, or the single channel's position
        /// as a plain number.
        /// </summary>
        public string FormattedFocusPosition
        {
            get
            {
                string strResult = string.Empty;
                if (null != ActiveDocument && null != ActiveDocument.ImageInfo)
                {
                    if (AD.IsRgbImage)
                    {
                        int redFocus = ActiveDocument.ImageInfo.RedChannel.FocusPosition;
                        int greenFocus = ActiveDocument.ImageInfo.GreenChannel.FocusPosition;
                        int blueFocus = ActiveDocument.ImageInfo.BlueChannel.FocusPosition;
                        int grayFocus = ActiveDocument.ImageInfo.GrayChannel.FocusPosition;
                        // Unlike the other properties there is no all-zero check, so a
                        // three-channel image with no focus data gives "-- / -- / --" rather than
                        // empty.
                        if (AD.Is4ChannelImage)
                        {
                            // Positive values print as plain integers; zero or negative print
                            // "--"; e.g. 120, 0, 98 gives "120 / -- / 98".
                            string ssRedFocus = (redFocus > 0) ? string.Format("{0}", redFocus) : "--";
                            string ssGreenFocus = (greenFocus > 0) ? string.Format(" / {0}", greenFocus) : " / --";
                            string ssBlueFocus = (blueFocus > 0) ? string.Format(" / {0}", blueFocus) : " / --";
                            string ssGrayFocus = (grayFocus > 0) ? string.Format(" / {0}", grayFocus) : " / --";
                            strResult = string.Format("{0}{1}{2}{3}", ssRedFocus, ssGreenFocus, ssBlueFocus, ssGrayFocus);
                        }
                        else
                        {
                            string ssRedFocus = (redFocus > 0) ? string.Format("{0}", redFocus) : "--";
                            string ssGreenFocus = (greenFocus > 0) ? string.Format(" / {0}", greenFocus) : " / --";
                            string ssBlueFocus = (blueFocus > 0) ? string.Format(" / {0}", blueFocus) : " / --";
                            strResult = string.Format("{0}{1}{2}", ssRedFocus, ssGreenFocus, ssBlueFocus);
                        }
                    }
                    else
                    {
                        // The single-channel value is printed even when zero or negative, so an
                        // unset focus appears as "0".
                        strResult = ActiveDocument.ImageInfo.MixChannel.FocusPosition.ToString();
                    }
                }
                return strResult;
            }
        }

        /// <summary>
        /// Positional record holding the image info; its layout flags are static, so every getter
        /// reads them as AD.X rather than from the instance, and as written each one returns false,
        /// which sends every formatted property down its single-channel branch.
        /// </summary>
        public record AD(ImageInfoAIS ImageInfo)
        {
            public static bool IsRgbImage => false;
            public static bool IsMultipleGrayChannels => false;
            public static bool Is4ChannelImage => false;
        }

        #endregion public properties



        #region Populate Metadata
        /// <summary>
        /// Fills the dictionary with the seventeen fields below, computing the formatted ones
        /// through a temporary Formatting_AIS built from the same info.
        /// </summary>
        internal static void populate(ImageInfoAIS azinf, Dictionary<string, object> metadata)
        {
            // The formatter wraps the same info object, so formatted and raw fields come from one
            // source.
            Formatting_AIS fazro = new Formatting_AIS(azinf);

            // Indexer assignment adds or replaces each key, so calling this on an already filled
            // dictionary overwrites earlier values instead of throwing on duplicates.
            metadata["az-Created"] =  azinf.DateTime.ToString();
            metadata["az-Protocol Type"] = azinf.ProtocolType;
            metadata["az-Capture Type"] = azinf.CaptureType;
            metadata["az-Protocol Name"] = azinf.ProtocolName;
            // The author entry is a fixed literal and is not taken from the image info.
            metadata["az-Author"] = "Author";
            metadata["az-Binning"] = azinf.BinFactor;
            // The formatted values can be empty strings when the matching settings are unset.
            metadata["az-Exposure Time"] = fazro.FormattedExposureTime;
            metadata["az-Exposure Type"] = fazro.FormattedExposureType;
            metadata["az-Channel Name"] = fazro.FormattedDyeName;
            metadata["az-Light Source"] = fazro.FormattedLightSource;
            metadata["az-Filter"] = fazro.FormattedFilterType;
            metadata["az-Aperture"] = fazro.FormattedApertureType;
            metadata["az-Tray Type"] = fazro.TrayTypeDN;
            metadata["az-Focus"] = fazro.FormattedFocusPosition;
            metadata["az-Calibration"] = azinf.Calibration;
            metadata["az-Software Version"] = azinf.SoftwareVersion;
            metadata["az-Comment"] = azinf.Comment;
        }
        #endregion Populate Metadata

    }
}
