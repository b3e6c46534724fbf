using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace CALTADEX.Port.ColonyCounting
{
    /// <summary>
    /// Segments the unmeasured gel map into spots by tracing each region's boundary, cutting it
    /// into horizontal chords and measuring those chords against the tiff.
    /// </summary>
    public class CMeasurementObject
    {
        /// <summary>
        /// Gel-map markers written during tracing: CHORD_END marks a pixel where a row run starts
        /// or ends, ENTIRE_CHORD marks a one-pixel run. Both differ from SPOT_PIXEL, which stops
        /// the scan from starting on that region again.
        /// </summary>
        public const int CHORD_END = 2;
        public const int ENTIRE_CHORD = 3;

        /// <summary>
        /// Eight clockwise compass directions, so reversing a direction is adding 4 mod 8 and odd
        /// values are diagonals.
        /// </summary>
        public const byte VECTOR_N = 0;
        public const byte VECTOR_NE = 1;
        public const byte VECTOR_E = 2;
        public const byte VECTOR_SE = 3;
        public const byte VECTOR_S = 4;
        public const byte VECTOR_SW = 5;
        public const byte VECTOR_W = 6;
        public const byte VECTOR_NW = 7;
        public const byte VECTOR_NULL = 255;

        /// <summary>
        /// Indexed by the clockwise turn from the input to the output direction, with values in
        /// eighths of a pixel; for example, going straight on (turn 0) gives 0.5.
        /// </summary>
        private static readonly double[] gOutsideArray = { 0.5, 0.625, 0.75, 0.875, 1.0, 0.125, 0.25, 0.375 };

        public const double SQRT2 = 1.414213562373;
        public const double PI_11DP = 3.14159265359;
        public const double PIx4 = 12.56637061436;

        private static byte REVERSE_VECTOR(byte vector) {
            return (byte)((vector + 4) % 8);
        }

        private static byte NEXT_VECTOR(byte vector) {
            return (byte)((vector + 1) % 8);
        }

        private static bool DIAGONAL_VECTOR(byte vector) {
            return vector % 2 == 1;
        }

        /// <summary>
        /// Gives the fraction of a boundary pixel's area that lies outside the outline for a given
        /// turn. The total is subtracted from the area before circularity is worked out.
        /// </summary>
        private static double GET_AREA_OF_PIXEL_OUTSIDE_SPOT(byte inputVector, byte outputVector) {
            return gOutsideArray[(outputVector - inputVector + 8) % 8];
        }

        private CSpotSplitObject m_pSpotSplitObject;
        private CGelBase m_pOwnerGel;
        private CSpotBase m_pSpot;
        private CBinaryImage m_pSpotBinary;
        private List<CSpotBase> m_pSpotList;
        private CTiff m_pTiff;
        private CRect m_GelMapRect;
        private int m_MinArea;
        private double m_Perimeter;
        private double m_AreaOutsideSpot;

        public CMeasurementObject() 
        {
            m_pOwnerGel = null;
            m_GelMapRect = CRect.r(0, 0, 0, 0);
            m_pSpot = null;
            m_pSpotSplitObject = null;
            m_pSpotBinary = null;
            m_pSpotList = null;
            m_pTiff = null;
            m_MinArea = 16;
        }

        /// <summary>
        /// This method segments and measures all spots whose detected pixels have been flagged
        /// in the current gel's unmeasured gel map. 
        /// </summary>
        /// <returns></returns>
        public int MeasureSpots(CGelBase pGel, CRect MeasRect)
        {
            m_pOwnerGel = pGel;
            m_pSpotList = pGel.GetSpotsInGel();
            byte[] pGelMap = m_pOwnerGel.m_pUnmeasuredGelMap.GetGelMap();

            m_pTiff = pGel.GetTiff();
            int returnStatus = 1;

            returnStatus = VerifyThatSpotsAreMeasurable(MeasRect);
            if (returnStatus == 1)
            {
                m_pSpotSplitObject = new CSpotSplitObject();
                /* We determine the correct split factor */
                var pSpotParams = m_pOwnerGel.GetSpotDetectParams();
                int SplitFactor = pSpotParams.m_SplitLevel;
                if (!pSpotParams.m_bSplitSpots)
                {
                    SplitFactor = 0;
                }
                /* Set the minimum area of a spot */
                m_MinArea = pSpotParams.m_MinArea;
                CRect GelMapRect = m_pOwnerGel.m_pUnmeasuredGelMap.GetRect();
                /* Clip the measurement rectangle to the unmeasured gel map rectangle. */
                MeasRect.top = Math.Max(MeasRect.top, 0);
                MeasRect.left = Math.Max(MeasRect.left, 0);
                // The clipped bottom and right edges are inclusive, so the loops below use <=.
                MeasRect.bottom = Math.Min(MeasRect.bottom, (GelMapRect.Height() - 1));
                MeasRect.right = Math.Min(MeasRect.right, (GelMapRect.Width() - 1));

                int PixelIndex = 0;
                for (int YLoop = MeasRect.top; YLoop <= MeasRect.bottom && (returnStatus == 1); YLoop++)
                {
                    PixelIndex = YLoop * GelMapRect.Width() + MeasRect.left;
                    for (int XLoop = MeasRect.left; XLoop <= MeasRect.right; XLoop++)
                    {
                        /* If we have a pixel that has been detected, and is inside the measurment
                            rectangle, then create a new spot by tracing out its boundary and
                            producing a chord list that describes the spot's shape */

                        if (pGelMap[PixelIndex] == CGelMap.SPOT_PIXEL)
                        {
                            CPoint StartPoint = CPoint.pt(XLoop, YLoop);
                            CreateNewSpot(pGelMap, StartPoint, GelMapRect, SplitFactor);
                        }
                        PixelIndex++;
                    }
                }
            }

            m_pSpotSplitObject = null;
            m_pOwnerGel.m_pUnmeasuredGelMap.Clear();

            /* At this point we have completed our detection and measurement, so
                we signal this fact by setting the state accordingly */
            m_pOwnerGel.m_DetectionState = 2;
            return returnStatus;
        }

        /// <summary>
        /// This method recomputes the volume of every spot in the gel and then
        /// recalculates the gel's spot measurements.
        /// </summary>
        /// <param name="pGel"></param>
        /// <returns></returns>
        public int RecalculateVolumesOfAllSpots(CGelBase pGel)
        {
            m_pOwnerGel = pGel;
            m_pSpotList = pGel.GetSpotsInGel();
            m_pTiff = pGel.GetTiff();
            if (m_pSpotList.Count > 0)
            {
                m_pSpotList = pGel.GetSpotsInGel();
                int NumSpots = m_pSpotList.Count;
                for (int SpotLoop = 0; SpotLoop < NumSpots; SpotLoop++)
                {
                    m_pSpotList[SpotLoop].RecomputeVolume(m_pTiff);
                }
            }

            m_pOwnerGel.RecalculateSpotMeasurements();

            return 1;
        }

        /// <summary>
        /// This method recomputes the coordinates of every spot in the gel.
        /// </summary>
        /// <param name="pGel"></param>
        /// <returns></returns>
        public int RecalculateCoordsOfAllSpots(CGelBase pGel)
        {
            m_pOwnerGel = pGel;
            m_pTiff = pGel.GetTiff();
            m_pSpotList = pGel.GetSpotsInGel();
            int NumSpots = m_pSpotList.Count;
            if (NumSpots > 0)
            {
                for (int SpotLoop = 0; SpotLoop < NumSpots; SpotLoop++)
                {
                    m_pSpotList[SpotLoop].RecomputeCoords(m_pTiff);
                }
            }

            return 1;
        }

        /// <summary>
        /// This method scans the middle row of the measurement rectangle, counting the detected
        /// pixels and the runs of detected pixels. It always reports success.
        /// </summary>
        /// <param name="MeasRect"></param>
        /// <returns></returns>
        private int VerifyThatSpotsAreMeasurable(CRect MeasRect)
        {
            byte[] pGelMap = m_pOwnerGel.m_pUnmeasuredGelMap.GetGelMap();
            CRect GelMapRect = m_pOwnerGel.m_pUnmeasuredGelMap.GetRect();

            /* Clip the measurement rectangle to the unmeasured gel map rectangle. */
            MeasRect.top = Math.Max(MeasRect.top, 0);
            MeasRect.left = Math.Max(MeasRect.left, 0);
            MeasRect.bottom = Math.Min(MeasRect.bottom, (GelMapRect.Height() - 1));
            MeasRect.right = Math.Min(MeasRect.right, (GelMapRect.Width() - 1));

            int returnStatus = 1;
            int DetectedArea = 0;
            int NumRuns = 0;


            // Works out the start of the middle row of the clipped rectangle.
            int PixelIndex = (MeasRect.top + MeasRect.bottom) / 2 * GelMapRect.Width() + MeasRect.left;

            bool OnRun = false;
            for (int WidthLoop = MeasRect.left; WidthLoop <= MeasRect.right; WidthLoop++)
            {
                if (pGelMap[PixelIndex] == CGelMap.SPOT_PIXEL)
                {
                    DetectedArea++;
                    if (!OnRun)
                    {
                        NumRuns++;
                        OnRun = true;
                    }
                }
                else
                {
                    OnRun = false;
                }
                PixelIndex++;
            }

            return returnStatus;
        }

        /// <summary>
        /// Traces, chords and measures one region starting at its top-left detected pixel. The spot
        /// is only added to the list if it passes the minimum-area check and is not replaced by
        /// split parts.
        /// </summary>
        private void CreateNewSpot(byte[] pGelMap, CPoint StartPoint, CRect GelMapRect, int SplitFactor)
        {

            /* Create a new spot object */
            m_pSpot = m_pOwnerGel.CreateNewSpot(null);
            // The spot number is the count of spots before this one is added, which makes it a
            // zero-based index.
            m_pSpot.m_SpotNum = m_pOwnerGel.GetSpotsInGel().Count;
            /* This is just a convenience variable */
            m_pSpotBinary = m_pSpot.m_BinaryImage;
            /* This is used extensively throughout the traceboundary code so
                we keep it here to avoid passing it back and forth a lot. */
            m_GelMapRect = GelMapRect;

            /* Trace Spot's Boundary into a Vector List and Produce a Chord List representing the spot's shape */
            TraceSpotBoundary(pGelMap, StartPoint);
            ProduceChordsFromGelMap(pGelMap);

            /* Verify that the spot is adequate, if we do not find disqualifying attributes
                of the spot then the conclusion is made that the spot is ok.
                Our next task is to perform spot splitting. */
            if (IsSpotValid())
            {
                /* If the area of the spot is fairly large, we check to see if it needs to be split
                	into two spots. Here we look at the aspect ratio of the bounding rectangle of the spot.
                	If the aspect is far from being close to 1.0, it may be indicitive of being two or more
                	spots that have merged together. */
                if (SplitFactor > 0 && m_pSpot.m_Area > 16)
                {
                    /* If the we have a really high or low aspect ratio then we only want to enable
                    	splitting if the spot length or height in tiffview pixels, (must be squared)
                    	is smaller than half the image length or height. Otherwise if we enable splitting
                    	we will end up bogging down the entire autodetect algorithm. */
                    bool isSuspiciousMerge = false;

                    // The bounding rectangle was grown by one on the right and bottom for a
                    // border, and that is taken back out here.
                    int mrcWidth = m_pSpotBinary.m_BoundingRectangle.Width() - 2;
                    int mrcHeight = m_pSpotBinary.m_BoundingRectangle.Height() - 2;

                    /* Calc aspect ratio */
                    float aspect = 0.0f;
                    if (mrcWidth > 0)
                    {
                        aspect = (float)mrcHeight / mrcWidth;
                    }

                    // A spot with an elongated outline (aspect below 1:4 or above 4:1) that is
                    // also more than half the image in height or width is not split.
                    if ((aspect < 0.25) || (aspect > 4.0))
                    {
                        int dwImageWidth = m_pTiff.GetImageWidth();
                        int dwImageHeight = m_pTiff.GetImageHeight();

                        if (mrcHeight > dwImageHeight / 2 ||
                            mrcWidth > dwImageWidth / 2)
                        {
                            isSuspiciousMerge = true;
                        }
                    }

                    /* Do not split spots greater than 250x250 (TiffView pixels). */
                    if ((m_pSpotBinary.m_BoundingRectangle.Height() * m_pSpotBinary.m_BoundingRectangle.Width() < 62500) &&
                         (!isSuspiciousMerge))
                    {
                        // When the split works, the parts have already been created and added by
                        // recursive calls, so this combined spot is dropped.
                        if (SplitSpot(SplitFactor)) 
                        {
                            return;
                        }
                    }
                }

                /* Compute the circularity of a spot according to the formula
                    C = Acircle / Aspot = (4 * PI * Aspot)  / (P*P)
                    where
                    Aspot is the area of the spot
                    PI is well, pi
                    P is the perimiter of the spot */

                double Area = m_pSpot.m_Area - m_AreaOutsideSpot;
                // C = 4πA / P²; a disc gives about 1. As an example, A = 100 and P = 40 give about
                // 0.785.
                m_pSpot.m_Circularity = PIx4 * Area / (m_Perimeter * m_Perimeter);
                m_pSpot.m_EquivalentRadius = Math.Sqrt(m_pSpot.m_Area / PI_11DP);

                /* Update the appropriate spot statistics, number of spots and so forth */
                m_pOwnerGel.AddSpotMeasurements(m_pSpot);
                /* Update the total number of spots that have been selected. */
                m_pOwnerGel.m_NumSelectedSpots++;
                /* Add the new spot to the list of spots that have been detected so
                    far */
                m_pSpotList.Add(m_pSpot);
            }
        }

        /// <summary>
        /// This method is used to mark the chord area as measured in the gel map. Which in essence
        /// takes the chord and moves it off the gel map so that it will end up being not detected.
        /// </summary>
        /// <param name="pGelMap"></param>
        /// <param name="pChord"></param>
        private void DrawChordOnGelMap(byte[] pGelMap, CChord pChord, int PixelValue)
        {
            int GelMapXIndex = pChord.m_StartPoint.x - m_GelMapRect.left;
            int GelMapYIndex = (pChord.m_StartPoint.y - m_GelMapRect.top) * m_GelMapRect.Width();
            int PixelIndex = GelMapYIndex + GelMapXIndex;

            memset(pGelMap, PixelIndex, (byte)PixelValue, pChord.m_ChordLength);
        }

        public static void memset(byte[] mem, int i, byte val, int len)
        {
            for(int j=0; j<len; j++)
            {
                mem[i + j] = val;
            }
        }


        /// <summary>
        /// This method takes a detected spot of a boundary and produces a vector list tracing it
        /// until it closes back upon itself. The resulting set of vectors is the outline of the
        /// spot.
        /// </summary>
        /// <param name="pGelMap"></param>
        /// <param name="StartPoint"></param>
        private void TraceSpotBoundary(byte[] pGelMap, CPoint StartPoint)
        {
            int Vector = VECTOR_E;
            m_pSpotBinary.m_VectorStart = StartPoint + m_GelMapRect.TopLeft;

            //  Now we need to determine the initial spot boundary rectangle.
            m_pSpotBinary.m_BoundingRectangle = CRect.r(StartPoint.x, StartPoint.y, StartPoint.x, StartPoint.y);

            m_Perimeter = 0.0;
            m_AreaOutsideSpot = 0.0;
            CPoint NextPoint = StartPoint;

            bool Skip = false;
            // We have to find the very first vector
            bool FoundNextVector = TraceVectorFromPoint(pGelMap, ref NextPoint, ref Vector);
            if (!FoundNextVector)
            {
                Skip = true;
            }

            // Keep track of the first vector
            int FirstVector = Vector;
            int NewVector = VECTOR_NULL;

            // Stops when no neighbour is found, or when the trace is back at the start and would
            // take the same first step again; this allows the start pixel to be passed through
            // more than once.
            while(!Skip) {
                NewVector = Vector;
                FoundNextVector = TraceVectorFromPoint(pGelMap, ref NextPoint, ref NewVector);
                if (!FoundNextVector)
                {
                    Skip = true;
                }
                m_AreaOutsideSpot += GET_AREA_OF_PIXEL_OUTSIDE_SPOT((byte)Vector, (byte)NewVector);

                Vector = NewVector; // Set last vector to match new vector
                if (NextPoint == StartPoint)
                {
                    CPoint TempPoint = NextPoint;
                    FindNextVector(pGelMap, ref TempPoint, ref NewVector);
                    if (NewVector == FirstVector)
                    {
                        Skip = true;
                    }
                }
            }

            // The box was built in map coordinates. Here it is moved into gel coordinates and
            // extended by one pixel so that the exclusive right and bottom edges include the last
            // column and row.
            m_pSpotBinary.m_BoundingRectangle.OffsetRect(m_GelMapRect.TopLeft);
            m_pSpotBinary.m_BoundingRectangle.InflateRect(0, 0, 1, 1); // Leave room for border


            // Set the last pixel inside the spot back to a chord-end value
            int OriginalVector = VECTOR_N;
            int NewVector1 = VECTOR_S; // Default vector to assume for closed shapes
            if (m_pSpotBinary.m_SpotVectors.Count > 0)
            {
                //  Use the last and the first vector of the boundary for the start pixel
                OriginalVector = Vector;
                NewVector1 = m_pSpotBinary.m_SpotVectors[0];
            }
            // The start pixel is marked using the closing turn (last direction into first). A
            // single isolated pixel uses N into S, which makes it an ENTIRE_CHORD.
            UpdatePointInGelMap(pGelMap, StartPoint, OriginalVector, NewVector1);
            m_AreaOutsideSpot += GET_AREA_OF_PIXEL_OUTSIDE_SPOT((byte)OriginalVector, (byte)NewVector1);
        }

        /// <summary>
        /// This method finds the next vector, then updates the variables that have
        /// to do with locating the boundary rectangle of the spot.
        /// </summary>
        /// <param name="pGelMap"></param>
        /// <param name="Point"></param>
        /// <param name="Vector"></param>
        /// <returns></returns>
        private bool TraceVectorFromPoint(byte[] pGelMap, ref CPoint Point, ref int Vector)
        {
            int NewVector = Vector;
            CPoint OldPoint = Point;
            bool FoundNextVector = FindNextVector(pGelMap, ref Point, ref NewVector);

            if (FoundNextVector)
            {
                m_pSpotBinary.m_SpotVectors.Add(NewVector);
                UpdatePointInGelMap(pGelMap, OldPoint, Vector, NewVector);
                UpdateBoundingRectangle(Point);
                if (DIAGONAL_VECTOR((byte)NewVector))
                {
                    m_Perimeter += SQRT2;
                }
                else
                {
                    m_Perimeter += 1.0;
                }
                Vector = NewVector;
            }
            return FoundNextVector;
        }

        /// <summary>
        /// This method is used to modify the bounding rectangle when a new vector has been
        /// added to the boundary.
        /// </summary>
        /// <param name="Point"></param>
        private void UpdateBoundingRectangle(CPoint Point)
        {
            if (Point.x < m_pSpotBinary.m_BoundingRectangle.left)
            {
                m_pSpotBinary.m_BoundingRectangle.left = Point.x;
            }
            else if (Point.x > m_pSpotBinary.m_BoundingRectangle.right)
            {
                m_pSpotBinary.m_BoundingRectangle.right = Point.x;
            }
            if (Point.y < m_pSpotBinary.m_BoundingRectangle.top)
            {
                m_pSpotBinary.m_BoundingRectangle.top = Point.y;
            }
            else if (Point.y > m_pSpotBinary.m_BoundingRectangle.bottom)
            {
                m_pSpotBinary.m_BoundingRectangle.bottom = Point.y;
            }
        }

        

        /// <summary>
        /// This method finds the next vector in a boundary. It is somewhat conservative in that it
        /// starts at 1 vector after the heading of the last vector, and increments it's way around
        /// until it either gets a hit, or has tried all 8 possible vectors.
        /// </summary>
        /// <param name="pGelMap"></param>
        /// <param name="Point"></param>
        /// <param name="Vector"></param>
        /// <returns></returns>
        private bool FindNextVector(byte[] pGelMap, ref CPoint Point, ref int Vector)
        {
            bool FoundNextVector = false;
            // Start with opposite vector of given vector
            int NewVector = REVERSE_VECTOR((byte)Vector);

            CPoint NextPoint;
            int Loop = 0;
            // Try all vectors clockwise from this point
            while (!FoundNextVector && Loop <= 8)
            {
                Loop++;
                // Go onto next vector
                NewVector = NEXT_VECTOR((byte)NewVector);
                // Temporarily set testing point
                NextPoint = Point;
                // Traverse one vector
                CBinaryImage.TraverseVector(ref NextPoint, NewVector);
                // Make sure testing point is inside gel map
                if (NextPoint.x >= 0 && NextPoint.x < m_GelMapRect.Width() &&
                    NextPoint.y >= 0 && NextPoint.y < m_GelMapRect.Height())
                {
                    // Find testing point inside gel map
                    int PixelIndex = NextPoint.x + NextPoint.y * m_GelMapRect.Width();
                    if (pGelMap[PixelIndex] != CGelMap.EMPTY_PIXEL)
                    {
                        Point = NextPoint;
                        Vector = NewVector;
                        FoundNextVector = true;
                    }
                }
            }
            return FoundNextVector;
        }

        /// <summary>
        /// This method applies the proper flags to the gel map at a boundary point to make sure that
        /// the chord lists get correctly computed later
        /// </summary>
        /// <param name="pGelMap"></param>
        /// <param name="Point"></param>
        /// <param name="InputVector"></param>
        /// <param name="OutputVector"></param>
        private void UpdatePointInGelMap(byte[] pGelMap, CPoint Point, int InputVector, int OutputVector)
        {

            int BufferIndex = Point.x + Point.y * m_GelMapRect.Width();

            byte GelMapValue = pGelMap[BufferIndex];
            if (GelMapValue != ENTIRE_CHORD)
            {
                int SetVectorValue = 0;

                CPoint InputVectorPoint = CPoint.pt(0, 0);
                CPoint OutputVectorPoint = CPoint.pt(0, 0);


                CBinaryImage.TraverseVector(ref InputVectorPoint, InputVector);
                CBinaryImage.TraverseVector(ref OutputVectorPoint, OutputVector);


                // A vertical step that turns back (for example S into N) means the row has only
                // this one pixel, except for the two diagonal turns listed, which are treated as
                // chord ends.
                if (InputVectorPoint.y != 0 && InputVectorPoint.y == -OutputVectorPoint.y &&
                    !(InputVector == VECTOR_NW && OutputVector == VECTOR_SW) &&
                    !(InputVector == VECTOR_SE && OutputVector == VECTOR_NE))
                {
                    SetVectorValue = ENTIRE_CHORD;
                }
                else if (InputVectorPoint.x != 0 && InputVectorPoint.x == -OutputVectorPoint.x)
                {
                    SetVectorValue = CHORD_END;
                }
                else if (InputVector == VECTOR_N || InputVector == VECTOR_S ||
                         OutputVector == VECTOR_N || OutputVector == VECTOR_S ||
                         InputVector == VECTOR_NE || InputVector == VECTOR_SW ||
                         OutputVector == VECTOR_NW || OutputVector == VECTOR_SE)
                {
                    SetVectorValue = CHORD_END;
                }

                if (GelMapValue == CHORD_END && SetVectorValue == CHORD_END)
                {
                    SetVectorValue = ENTIRE_CHORD;
                }

                if (SetVectorValue != 0)
                {
                    pGelMap[BufferIndex] = (byte)SetVectorValue;
                }
            }
        }

        /// <summary>
        /// This method takes a detected spot and determines a list of chords describing it's shape.
        /// In other words: it produces the distances from one side of a spot to the other for every
        /// row of that spot.
        /// </summary>
        /// <param name="pGelMap"></param>
        private void ProduceChordsFromGelMap(byte[] pGelMap)
        {
            // The chords will be contained in inside of the spot's bounding rectangle
            CRect ChordRect = m_pSpotBinary.m_BoundingRectangle;
            ChordRect.OffsetRect(CPoint.pt(-m_GelMapRect.left, -m_GelMapRect.top));
            for (int Height = ChordRect.top; Height < ChordRect.bottom; Height++)
            {
                for (int Width = ChordRect.left; Width < ChordRect.right; Width++)
                {
                    int BufferIndex = Height * m_GelMapRect.Width() + Width;

                    byte GelMapValue = pGelMap[BufferIndex];
                    // Process chord end
                    if (GelMapValue == CHORD_END)
                    {
                        // Create a new chord at chord end's x and y coordinates
                        CPoint ChordStart = CPoint.pt(Width, Height);
                        // Search for next chord end from right hand side
                        do
                        {
                            Width++;
                            BufferIndex++;
                            GelMapValue = pGelMap[BufferIndex];
                        } while (GelMapValue != CHORD_END);
                        // Found next CHORD_END therefore make a chord
                        CChord Chord = CreateChord(ChordStart, Width - ChordStart.x + 1);
                        // Update the gelmap with chord values that have been detected
                        DrawChordOnGelMap(pGelMap, Chord, 0);
                    }
                    // Process entire chord
                    else if (GelMapValue == ENTIRE_CHORD)
                    {
                        CChord Chord = CreateChord(CPoint.pt(Width, Height), 1);
                        // Update the gelmap with chord values that have been detected
                        DrawChordOnGelMap(pGelMap, Chord, 0);
                    }
                }
            }

            //  We can sometimes have a spot that is too thin, and thus chord and volume information
            //  gets screwed up because we cast off values less than 1.0 in TL_Pixel per line. So if
            //  we have a volume of zero, we must recompute the spot's coordinates.
            CPoint Point = m_pSpot.ComputeCoordOfSpotWithZeroVolume();
            m_pSpot.SetCoord(Point);
        }

        /// <summary>
        /// This method takes the start point and length of a chord in gel map coordinates
        /// and moves it into tiff image coordinates and adds it to the spot's list of chords.
        /// </summary>
        /// <param name="StartPoint"></param>
        /// <param name="Length"></param>
        /// <returns></returns>
        private CChord CreateChord(CPoint StartPoint, int Length)
        {
            /* First we shift it from being relative to the gel map, which is essentially a mask
                of all the pixels in the tiff image that are going to be measured */
            StartPoint += m_GelMapRect.TopLeft;

            CChord Chord = new CChord();
            Chord.m_StartPoint = StartPoint;
            Chord.m_ChordLength = Length;
            m_pSpotBinary.m_SpotChords.Add(Chord);
            m_pSpot.m_Area += Length;
            // The end point is inclusive: a chord of length 3 starting at x=10 covers x=10 to 12.
            CPoint Point = CPoint.pt(StartPoint.x + Length - 1, StartPoint.y);
            double PeakHeight;
            m_pSpot.m_Volume += m_pTiff.GetCalibratedTotalPixelValue(StartPoint, Point, out PeakHeight);

            if (PeakHeight > m_pSpot.m_PeakHeight)
            {
                m_pSpot.m_PeakHeight = PeakHeight;
            }
            return Chord;
        }

        /// <summary>
        /// This method determines if a spot is "valid", in other words is it at least as big as the
        /// minimum area taken from the spot detection parameters.
        /// </summary>
        /// <returns></returns>
        private bool IsSpotValid()
        {
            int SpotWidth = m_pSpotBinary.m_BoundingRectangle.Width();
            int SpotHeight = m_pSpotBinary.m_BoundingRectangle.Height();
            return (SpotWidth >= 1) && (SpotHeight >= 1) && (m_pSpot.m_Area >= m_MinArea);
        }

        /// <summary>
        /// Copies the spot into a sub-image with a one-pixel empty border. Each split region is
        /// then traced with SplitFactor 0, so the parts are not split again.
        /// </summary>
        private bool SplitSpot(int SplitFactor)
        {
            CRect SubImageRect = m_pSpotBinary.m_BoundingRectangle;
            SubImageRect.InflateRect(1, 1);
            int SubImageWidth = SubImageRect.Width();
            int SubImageHeight = SubImageRect.Height();
            int SubImageSize = SubImageHeight * SubImageWidth;
            byte[] poSubImage = new byte[SubImageSize];
            memset(poSubImage, 0, 0, SubImageSize);

            /* Copy Spot Shape into subimage. */
            CPoint ShapeOffset = SubImageRect.TopLeft;
            var pSpotChords = m_pSpotBinary.m_SpotChords;
            foreach(CChord pChord in pSpotChords)
            {
                CPoint ChordPoint = pChord.m_StartPoint - ShapeOffset;
                int Index = ChordPoint.y * SubImageWidth + ChordPoint.x;
                memset(poSubImage, Index, 255, pChord.m_ChordLength);
            }

            /* Apply thresholds to detect regions of interest (possible split spots) in
                    current spot. */
            bool SplitSuccess = m_pSpotSplitObject.SplitSpot(m_pTiff,
                                                        poSubImage,
                                                        SubImageRect,
                                                        SubImageRect.Size(),
                                                        SplitFactor);

            //  Create new spots for each split spot that was detected in the spot object's map.
            if (SplitSuccess)
            {
                m_pSpot = null;
                int PixelIndex = 0;
                for (int YLoop = 0; YLoop < SubImageHeight; YLoop++)
                {
                    for (int XLoop = 0; XLoop < SubImageWidth; XLoop++)
                    {
                        // New spots are created in the sub-image's coordinate space. CreateNewSpot
                        // sets the map rectangle to SubImageRect, which turns chords back into gel
                        // coordinates.
                        if (poSubImage[PixelIndex] == 255)
                        {
                            CPoint Pt = CPoint.pt(XLoop, YLoop);
                            CreateNewSpot(poSubImage, Pt, SubImageRect, 0);
                        }
                        PixelIndex++;
                    }
                }
            }
            return SplitSuccess;
        }
    }

}
