namespace CALTADEX.Port.ColonyCounting;
/// <summary>
/// Chords give the area; the vector chain traces the outline from m_VectorStart using direction
/// codes 0..7 clockwise from north.
/// </summary>
public class CBinaryImage {
        //vector numbers
        public const byte VECTOR_N = 0;
        public const byte VECTOR_NE = 1;
        public const byte VECTOR_E = 2;
        public const byte VECTOR_SE = 3;
        public const byte VECTOR_S = 4;
        public const byte VECTOR_SW = 5;
        public const byte VECTOR_W = 6;
        public const byte VECTOR_NW = 7;
        public const byte VECTOR_NULL = 255;

        // A binary image is a collection of chords and vectors. Chords are vertical strips of
        // of pixels. Vectors follow the outline or perimeter of an object and are used to describe
        // the perimeter of the object as an alternative to the chords.
        public List<CChord> m_SpotChords;  // List of CChords that make up the spot's image.
        public CPoint m_VectorStart;     // Starting point for the vectors
        public List<int> m_SpotVectors;      // List of vectors that follow the perimeter of the spot
        public CRect m_BoundingRectangle;                 // Outline the binary image.

        public CBinaryImage() {
            this.m_SpotChords = new List<CChord>();
            this.m_VectorStart = CPoint.pt(0, 0);
            this.m_SpotVectors = new List<int>();
            // (-1,-1,-1,-1) means not yet computed.
            m_BoundingRectangle = CRect.r(-1,-1,-1,-1);
        }

        public void ClearBinary() {
            m_SpotChords.Clear();
            m_SpotVectors.Clear();
        }


        public void CopyBinary(CBinaryImage pCopyBinary) {
            ClearBinary();
            foreach (CChord curChord in pCopyBinary.m_SpotChords)
                m_SpotChords.Add(new CChord(curChord));

            this.m_VectorStart = pCopyBinary.m_VectorStart;
            foreach (int curVector in pCopyBinary.m_SpotVectors)
               this.m_SpotVectors.Add(curVector);

            this.m_BoundingRectangle = pCopyBinary.m_BoundingRectangle;
        }
        public CRect GetBoundingRectangle() {
            return m_BoundingRectangle;
        }

        /// <summary>
        /// Moves chords and the vector start but not the bounding rectangle, which must be
        /// recomputed afterwards if needed.
        /// </summary>
        public void OffsetBinary(CPoint Offset) {
            m_VectorStart += Offset;

            foreach (CChord currentChord in m_SpotChords) {
                currentChord.m_StartPoint += Offset;
            }
        }

        /// <summary>
        /// Moves the point one step; y grows downwards, so N decreases y. Unknown codes leave the
        /// point unchanged.
        /// </summary>
        public static void TraverseVector(ref CPoint VectorPoint, int Vector) {
            if (Vector == CBinaryImage.VECTOR_NW || Vector == CBinaryImage.VECTOR_N || Vector == CBinaryImage.VECTOR_NE)
                VectorPoint.y--;
            else if (Vector == CBinaryImage.VECTOR_SW || Vector == CBinaryImage.VECTOR_S || Vector == CBinaryImage.VECTOR_SE)
                VectorPoint.y++;

            if (Vector == CBinaryImage.VECTOR_NW || Vector == CBinaryImage.VECTOR_W || Vector == CBinaryImage.VECTOR_SW)
                VectorPoint.x--;
            else if (Vector == CBinaryImage.VECTOR_NE || Vector == CBinaryImage.VECTOR_E || Vector == CBinaryImage.VECTOR_SE)
                VectorPoint.x++;

        }

        /// <summary>
        /// Grows the existing rectangle rather than starting fresh, so it never shrinks. Right and
        /// bottom are one past the last pixel; a chord at x=5 of length 3 gives right=8.
        /// </summary>
        public void RecomputeBoundingRectangle() {
            CRect newBoundingRect = GetBoundingRectangle();

            // Not yet computed: let the first chord set top and left.
            if (m_SpotChords.Count > 0 && newBoundingRect.left == -1 && newBoundingRect.top == -1 &&
                newBoundingRect.right == -1 && newBoundingRect.bottom == -1) {
                newBoundingRect.top = int.MaxValue;
                newBoundingRect.left = int.MaxValue;
            }

            foreach (CChord curChord in m_SpotChords) {
                // top case
                if (curChord.m_StartPoint.y < newBoundingRect.top)
                    newBoundingRect.top = curChord.m_StartPoint.y;

                // bottom case
                if (curChord.m_StartPoint.y >= newBoundingRect.bottom)
                    // for consistency with how AOIs are constructed, must follow the pattern of a pt not a pixel
                    newBoundingRect.bottom = curChord.m_StartPoint.y + 1;

                // left case
                if (curChord.m_StartPoint.x < newBoundingRect.left)
                    newBoundingRect.left = curChord.m_StartPoint.x;

                // Right case
                if (curChord.m_StartPoint.x + curChord.m_ChordLength > newBoundingRect.right)
                    // for consistency with how AOIs are constructed, must follow the pattern of a pt not a pixel
                    newBoundingRect.right = curChord.m_StartPoint.x + curChord.m_ChordLength;
            }

            // fix up the bounding rectangle now that everything is computed
            m_BoundingRectangle = newBoundingRect;
        }
    }
