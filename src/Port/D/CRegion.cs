/*
 * Describes a detected region on one channel by its edge points and their bounding rectangle, and
 * classifies it lazily against a cropped image. All size, position and ordering queries read only
 * the rectangle, which is computed when the region is built from points. GetContent stores its
 * verdict in m_Content, and both copy paths carry that cached verdict along.
 */
using System;

namespace CALTADEX.Port.D
{
    class CRegion
    {
        protected CEdgeChain m_Points;
        protected CRect m_BoundingRect;
        protected eRegionContent m_Content;
        protected int m_nChannel;

        public CRegion(int nChannel)
        {
            m_BoundingRect.SetRectEmpty();
            m_Points = null;
            m_Content = eRegionContent.NOT_KNOWN;
            m_nChannel = nChannel;
        }

        // Equivalent to copy constructor
        public CRegion(CRegion pRegion)
        {
            // Builds a new CEdgeChain from the source's chain instead of sharing its reference.
            m_Points = new CEdgeChain(pRegion.m_Points);
            m_BoundingRect = pRegion.m_BoundingRect;
            m_Content = pRegion.m_Content;
            m_nChannel = pRegion.m_nChannel;
        }

        public CRegion(CEdgeChain Points, int nChannel)
        {
            // Stores the caller's chain reference as is; it must not be null because its size is
            // read right away.
            m_Points = Points;
            if (m_Points.GetSize() == 0)
            {
                m_BoundingRect.SetRectEmpty();
            }
            else
            {
                // Seeding with the last point and widening over all points gives the tight box,
                // e.g. (3,5), (1,9), (4,2) end with left 1, top 2, right 4, bottom 9.
                CPoint pt = m_Points.GetPoint(m_Points.GetSize() - 1);
                m_BoundingRect = CRect.r(pt.x, pt.y, pt.x, pt.y);
                for (int i = 0; i < m_Points.GetSize(); i++)
                {
                    pt = m_Points.GetPoint(i);
                    m_BoundingRect.left = Math.Min(m_BoundingRect.left, pt.x);
                    m_BoundingRect.right = Math.Max(m_BoundingRect.right, pt.x);
                    m_BoundingRect.top = Math.Min(m_BoundingRect.top, pt.y);
                    m_BoundingRect.bottom = Math.Max(m_BoundingRect.bottom, pt.y);
                }
            }
            m_Content = eRegionContent.NOT_KNOWN;
            m_nChannel = nChannel;
        }

        public int GetHeight()
        {
            return m_BoundingRect.Height();
        }

        public int GetWidth()
        {
            return m_BoundingRect.Width();
        }

        public CRect GetBoundingRect()
        {
            return m_BoundingRect;
        }

        public float GetXPosition()
        {
            return (m_BoundingRect.left + m_BoundingRect.right) / 2f;
        }

        public float GetYPosition()
        {
            return (m_BoundingRect.top + m_BoundingRect.bottom) / 2f;
        }

        public eRegionContent GetContent(CRect AOI, CTiff.CroppedTiff pTiff)
        {
            // A known verdict is returned as is; with no image the result stays NOT_KNOWN and is
            // worked out again on the next call.
            if (m_Content == eRegionContent.NOT_KNOWN && pTiff != null)
            {
                CRect rectAOI;
                rectAOI = new CRect();

                rectAOI.IntersectRect(m_BoundingRect, AOI);
                // A region sticking out of the area of interest grows the area to include it, so
                // clipping the surroundings keeps the whole region.
                if (rectAOI != m_BoundingRect)
                {
                    AOI.UnionRect(AOI, m_BoundingRect);
                }
                CRect rectSurroundings = m_BoundingRect;
                // Widened by a quarter of the width (integer division, so widths below 4 add
                // nothing) and clipped to the area; the part outside the box forms the comparison
                // ring.
                rectSurroundings.InflateRect(m_BoundingRect.Width() / 4, 0);
                rectSurroundings.IntersectRect(rectSurroundings, AOI);
                long totalFeaturePixelValue = pTiff.GetTotalPixelValue(m_BoundingRect.TopLeft, m_BoundingRect.BottomRight);
                long totalSurroundingPixelValue = pTiff.GetTotalPixelValue(rectSurroundings.TopLeft, rectSurroundings.BottomRight) - totalFeaturePixelValue;
                // Counts include both edges, e.g. a box 8 wide and 3 high holds 9 x 4 = 36 pixels;
                // Max(1, ...) below keeps an empty ring from dividing by zero.
                int createFeaturePixel = (m_BoundingRect.Width() + 1) * (m_BoundingRect.Height() + 1);
                int createSurroundingPixel = (rectSurroundings.Width() + 1) * (rectSurroundings.Height() + 1) - createFeaturePixel;
                int createFeatureGreyValue = (int)(totalFeaturePixelValue / Math.Max(1, createFeaturePixel));
                int createSurroundingGreyValue = (int)(totalSurroundingPixelValue / Math.Max(1, createSurroundingPixel));
                // Means within 3 of each other give EMPTY; otherwise a higher mean inside gives
                // DARKER, so inside 100 against ring 90 is DARKER and against 98 is EMPTY.
                if (Math.Abs(createFeatureGreyValue - createSurroundingGreyValue) < 4)
                {
                    m_Content = eRegionContent.EMPTY;
                }
                else if (createFeatureGreyValue > createSurroundingGreyValue)
                {
                    m_Content = eRegionContent.DARKER;
                }
                else
                {
                    m_Content = eRegionContent.LIGHTER;
                }
            }
            return m_Content;
        }

        public int GetChannelIndex()
        {
            return m_nChannel;
        }

        /// <summary>
        /// Leaves this region's channel index unchanged; copying onto itself does nothing.
        /// </summary>
        public void CopyRegion(CRegion pRegion)
        {
            if (pRegion == this)
            {
                return;
            }
            m_Points = new CEdgeChain(pRegion.m_Points);
            m_BoundingRect = pRegion.m_BoundingRect;
            m_Content = pRegion.m_Content;
        }

        public bool IsBelow(CRegion pRegion)
        {
            // True only when this centre's y is strictly smaller; equal centres give false.
            if (m_BoundingRect.CenterPoint().y < pRegion.m_BoundingRect.CenterPoint().y)
            {
                return true;
            }
            return false;
        }
    }

}
