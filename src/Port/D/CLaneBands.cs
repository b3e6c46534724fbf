namespace CALTADEX.Port.D
{
    /// <summary>
    /// The bands of one channel lane. They are built from the peaks array of the channel's band
    /// detection: each peak row (code 2) is a band, bounded by the edge rows (code 3) nearest it
    /// on either side. Positions are rows from the lane top.
    /// </summary>
    internal class CLaneBands
    {
        public CTypedPtrArray<Band> m_BandArray = new CTypedPtrArray<Band>();
        private readonly CChannelLane m_pChannel;
        private readonly CBandMWTool m_MWTool;

        public CLaneBands(CChannelLane pChannel)
        {
            m_pChannel = pChannel;
            m_MWTool = new CBandMWTool(this);
        }

        public CLaneBands(CChannelLane pChannel, CLaneBands pBands) : this(pChannel)
        {
            for (int i = 0; i < pBands.GetNumberOfBands(); i++)
                m_BandArray.Add(new Band(pChannel, pBands.GetBandByIndex(i), i));
        }

        public CBandMWTool GetBandMWTool() { return m_MWTool; }
        public int GetNumberOfBands() { return m_BandArray.GetSize(); }
        public Band GetBandByIndex(int i) { return m_BandArray[i]; }
        public void ClearBands() { m_BandArray.RemoveAll(); }
        public void InitializeForCreation() { ClearBands(); }

        public void ClearMatches()
        {
            foreach (Band b in Bands())
                b.ClearMatches();
        }

        private IEnumerable<Band> Bands() { return Enumerable.Range(0, GetNumberOfBands()).Select(GetBandByIndex); }

        public void SetNewBandArray(int nBands)
        {
            ClearBands();
            for (int i = 0; i < nBands; i++)
                m_BandArray.Add(new Band(m_pChannel, i));
        }

        /// <summary>
        /// Fills the band array (sized by SetNewBandArray) from the peaks, top to bottom, with each
        /// band's peak row, edges, peak height above background and that background; bRenumber
        /// numbers them from 1 down the lane.
        /// </summary>
        public void CalculateBandPositions(bool bRenumber)
        {
            CLaneBandDetection det = m_pChannel.m_pBandDetection;
            int height = m_pChannel.GetLaneHeight(), n = 0, lastEdge = 0;
            for (int i = 0; i < height && n < GetNumberOfBands(); i++)
            {
                int code = det.GetPeaksPoint(i);
                if (code == (int)CConstants.PeakType.PEAK_EDGE)
                    lastEdge = i;
                if (code != (int)CConstants.PeakType.PEAK_PEAK)
                    continue;
                int right = i + 1;
                while (right < height - 1 && det.GetPeaksPoint(right) != (int)CConstants.PeakType.PEAK_EDGE)
                    right++;
                Band b = GetBandByIndex(n);
                b.SetPositionInArray(n);
                if (bRenumber)
                    b.SetNumber(n + 1);
                b.SetPixelPosition(i);
                b.SetLeftEdge(lastEdge);
                b.SetRightEdge(Math.Min(right, height - 1));
                b.SetPeakBackgr(m_pChannel.GetBackgroundPoint(i));
                b.SetPeakHeight(m_pChannel.GetProfileAboveBackgroundPoint(i));
                n++;
            }
        }

        /// <summary>
        /// A band's volume sums the profile above background times the lane width over its rows;
        /// its area is the profile above background summed over the rows alone. bResetGauss drops
        /// any Gaussian volume.
        /// </summary>
        public void CalculateBandVolumes(bool bResetGauss)
        {
            Lane lane = m_pChannel.m_pLane;
            foreach (Band b in Bands())
            {
                double vol = 0, back = 0, area = 0;
                for (int i = b.GetLeftEdge(); i <= b.GetRightEdge(); i++)
                {
                    area += m_pChannel.GetProfileAboveBackgroundPoint(i);
                    vol += m_pChannel.GetProfileAboveBackgroundPoint(i) * lane.GetCalculatedWidth(i);
                    back += m_pChannel.GetBackgroundPoint(i) * lane.GetCalculatedWidth(i);
                }
                b.SetArea(area);
                b.SetRawVolume(vol);
                b.SetRawVolBackgr(back);
                if (bResetGauss)
                    b.SetGaussianVolume(0, 0);
            }
        }

        /// <summary>
        /// Image coordinates of each band: the lane's centre pixel at the band's peak row.
        /// </summary>
        public void CalcCoords()
        {
            foreach (Band b in Bands())
            {
                CPoint p = m_pChannel.m_pLane.GetPixelCoord(b.GetPixelPosition());
                b.SetXCoord(p.x);
                b.SetYCoord(p.y);
            }
        }

        /// <summary>
        /// Widens [min, max] to the highest left edge and lowest right edge of the bands.
        /// </summary>
        public void GetHighestAndLowestPoints(ref int min, ref int max)
        {
            foreach (Band b in Bands())
            {
                min = Math.Min(min, b.GetLeftEdge());
                max = Math.Max(max, b.GetRightEdge());
            }
        }

        private double Volume(Band b, int nVolumeType)
        {
            return nVolumeType == 1 ? b.GetCalVolume() : nVolumeType == 2 ? b.GetNormVolume() : b.GetRawVolume();
        }

        /// <summary>
        /// The band's volume (0 raw, 1 calibrated, 2 normalised) as a percentage of all the lane's
        /// bands.
        /// </summary>
        public float GetBandPer(Band band, int nVolumeType)
        {
            double total = Bands().Sum(b => Volume(b, nVolumeType));
            return total == 0 ? 0 : (float)(100 * Volume(band, nVolumeType) / total);
        }

        /// <summary>
        /// The band's raw volume as a percentage of the whole lane's.
        /// </summary>
        public float GetLanePer(Band band)
        {
            double total = m_pChannel.GetLaneRawVol();
            return total == 0 ? 0 : (float)(100 * band.GetRawVolume() / total);
        }

        public double GetBiggestBandsRawVol() { return Bands().Select(b => b.GetRawVolume()).DefaultIfEmpty(0).Max(); }

        public void SetGaussianVolume(int nBand, double volume, double width)
        {
            if (nBand >= 0 && nBand < GetNumberOfBands())
                GetBandByIndex(nBand).SetGaussianVolume(volume, width);
        }

        public void SetUpSyntheticBands(int nBands, CMatchingBand[] pBands)
        {
            ClearBands();
            for (int i = 0; i < nBands; i++)
                m_BandArray.Add(new Band(m_pChannel, pBands[i], i));
            CalculateBandVolumes(true);
            CalcCoords();
        }

        public void UpdateRf(CLaneMolecularWeightAndRf rf)
        {
            foreach (Band b in Bands())
                b.SetRf(rf.GetRFProfileValue(b.GetPixelPosition()));
        }

        /// <summary>
        /// Normalised volumes: when a band of the lane has its quantity set and calibrated, every
        /// band is scaled by that band's quantity per raw volume; otherwise they equal their own.
        /// </summary>
        public void UpdateWholeLaneQuantity()
        {
            Band q = Bands().FirstOrDefault(b => b.GetQuantityBand() == 2 && b.GetCalVolume() != -1.0 && b.GetRawVolume() != 0);
            double ratio = q == null ? 1.0 : q.GetCalVolume() / q.GetRawVolume();
            foreach (Band b in Bands())
                b.CalcNormVolume(ratio);
        }
    }

    /// <summary>
    /// Gives the bands of a lane their molecular weights from the lane's weight lookup (one value
    /// per row): the weight at the peak row, with the edges as the lower (bottom edge) and upper
    /// (top edge) estimates. Bands between the first and last fitted rows are interpolated, the
    /// others extrapolated, and without bExtrapolate those get no weight (-1).
    /// </summary>
    internal class CBandMWTool
    {
        private readonly CLaneBands m_pBands;

        public CBandMWTool(CLaneBands pBands) { m_pBands = pBands; }

        public void SetWeights(List<double> lookup, double first, double last, bool bExtrapolate = true)
        {
            for (int i = 0; i < m_pBands.GetNumberOfBands(); i++)
            {
                Band b = m_pBands.GetBandByIndex(i);
                int pos = b.GetPixelPosition();
                bool inside = pos >= Math.Min(first, last) && pos <= Math.Max(first, last);
                b.SetMWValueType(inside ? Band.INTERPOLATED : Band.EXTRAPOLATED);
                bool known = (inside || bExtrapolate) && b.GetRightEdge() < lookup.Count;
                b.SetMW(known ? lookup[b.GetRightEdge()] : -1, CMatchingBand.MW_LOWER);
                b.SetMW(known ? lookup[pos] : -1, CMatchingBand.MW_BAND);
                b.SetMW(known ? lookup[b.GetLeftEdge()] : -1, CMatchingBand.MW_UPPER);
            }
        }

        public void ResetBandMW(int value)
        {
            for (int i = 0; i < m_pBands.GetNumberOfBands(); i++)
                for (int part = CMatchingBand.MW_LOWER; part <= CMatchingBand.MW_UPPER; part++)
                    m_pBands.GetBandByIndex(i).SetMW(value, part);
        }

        public double GetMaxBandMW()
        {
            double max = 0;
            for (int i = 0; i < m_pBands.GetNumberOfBands(); i++)
                max = Math.Max(max, m_pBands.GetBandByIndex(i).GetMW(CMatchingBand.MW_BAND));
            return max;
        }
    }
}
