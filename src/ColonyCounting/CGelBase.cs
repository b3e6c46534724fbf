namespace CALTADEX.Port.ColonyCounting {

    /// <summary>
    /// Holds the image, its spots, and running totals of volume and area for selected spots.
    /// </summary>
    public abstract class CGelBase {
        //Values of the "current image set" ovrall processing stated defines
        public const int STATE_NONE = 0;       // not processed yet
        public const int STATE_DETECTED = 1;       // found the spots (not counted)
        public const int STATE_MEASURED = 2;       // counted the spots, computed volumes

        /// <summary>
        /// Background mode codes; CColonyGel uses only the no, manual and modal modes.
        /// </summary>
        public const int SUBMODE_NO_SUBTRACT = 600;
        public const int SUBMODE_MANUAL_SUBTRACT = 601;
        public const int SUBMODE_LOW_EDGE_SUBTRACT = 602;  // wan't every try personal backgrounds
        public const int SUBMODE_AVE_EDGE_SUBTRACT = 603;  // wan't every try personal backgrounds
        public const int SUBMODE_MODE_NON_SPOT_SUBTRACT = 604;  // personal backgrounds

        // target specific counting information, most of this data is am I counted, how much of my image is valid
        // and what do I know about the image in pixels, aka pixel size in mm

        // note
        // when talking of the IMAGE SIZE in pixels I refer to the absolute coordinates (0,0) to (m_XPixels-1, m_YPixels-1)
        // note

        protected List<CSpotBase> m_SpotsInGel = new List<CSpotBase>();           // List of our spots
        public int m_NumSelectedSpots;

        protected double m_TotalSpotVolume;  // Total volume of selected spots
        protected double m_NumSpotPixels;  // Total area of selected spots
        
        protected CSpotDetectParams? m_pSpotDetectParams; // The gel's detection  parameters

        public CAnalysisObjectBase? m_pAnalysis;

        protected int m_XScale;       // Screen resolution, number of horizontal pixels per inch
        protected int m_YScale;       // Screen resolution, number of vertical pixels per inche

        private CTiff m_pTiff; // The gel's tiff

        // because looking up all the unmeasured spots is slow, we generate it once all the spots are
        // detected and fill it as needed when the user edits/modifies the spots
        public CGelMap m_pUnmeasuredGelMap;
        public int m_DetectionState;  // Cause the gel to detect spots..
        /// <summary>
        /// Get the X and Y Scale from the object
        /// </summary>
        public static void GetScale(out double xScale, out double yScale) { xScale = 1; yScale = 1; }
        /// <summary>
        /// Passing an existing spot makes a copy of it; otherwise a new empty spot is made.
        /// </summary>
        public abstract CSpotBase CreateNewSpot(CSpotBase? pCopySpot = null);
    public CGelBase(CTiff tiff) {
            m_pTiff = tiff;
            m_pUnmeasuredGelMap = new CGelMap(this);
        }

        /// <summary>
        /// Add and Remove must be paired for each spot or the running totals drift;
        /// RecalculateSpotMeasurements rebuilds them from scratch.
        /// </summary>
        public void AddSpotMeasurements(CSpotBase pSpot) {
            m_TotalSpotVolume += pSpot.GetVolume();
            m_NumSpotPixels += pSpot.m_Area;
        }

        /// <summary>
        /// Width and height, one more than the highest pixel coordinate.
        /// </summary>
        public CSize GetSize() {
            return new CSize { cx = m_pTiff.GetImageWidth(), cy = m_pTiff.GetImageHeight() };
        }

        public void RemoveSpotMeasurements(CSpotBase pSpot) {
            m_TotalSpotVolume -= pSpot.GetVolume();
            m_NumSpotPixels -= pSpot.m_Area;
        }

        public CTiff GetTiff() {
            return m_pTiff;
        }

        public CSpotDetectParams GetSpotDetectParams() { return m_pSpotDetectParams; }

        public virtual void SetSpotDetectParams(CSpotDetectParams pm) { m_pSpotDetectParams = pm; }

        public List<CSpotBase> GetSpotsInGel() { return m_SpotsInGel; }

        public void RecalculateSpotMeasurements() {
            // Recompute the gel's spot measurements by adding each of the spot measurements
            m_TotalSpotVolume = 0;
            m_NumSpotPixels = 0;

            // Only spots selected for display count toward the totals.
            foreach (var pSpot in m_SpotsInGel)
                if (pSpot.IsSelectedForDisplay(false))
                    AddSpotMeasurements(pSpot);
        }

        /// <summary>
        /// Also resets the unmeasured map and detection state; DeleteSpots keeps both.
        /// </summary>
        public virtual void ClearSpots() {
            GetSpotsInGel().Clear();
            m_NumSelectedSpots = 0;
            RecalculateSpotMeasurements();
            m_pUnmeasuredGelMap.Clear();
            m_DetectionState = STATE_NONE;
        }

        public virtual void DeleteSpots() {
            // delete backgrounds, delete spots in gel, recalc measurements, don't clear the scaling info
            m_SpotsInGel.Clear();
            m_NumSelectedSpots = 0;
            RecalculateSpotMeasurements();
        }

        /// <summary>
        /// An empty area means the whole image. The area is normalized, so reversed corners still
        /// work.
        /// </summary>
        public void GetSpotsInArea(List<CSpotBase> SpotList, CRect SpotArea, bool bCompleteContainment = false) {


            if (SpotArea == CRect.r(0,0,0,0))
                SpotArea = CRect.r(CPoint.pt(0,0), GetSize());

            SpotArea.NormalizeRect();

            CRect SpotIntersectionArea;
            foreach (var curSpot in GetSpotsInGel())
                if (curSpot.IsSpotInRect(SpotArea, out SpotIntersectionArea, bCompleteContainment) == true)
                    SpotList.Add(curSpot);
        }

    }
    
}
