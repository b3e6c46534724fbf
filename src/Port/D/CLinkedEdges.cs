using System;

namespace CALTADEX.Port.D
{
    /// <summary>
    /// Joins Canny edge fragments whose ends lie within a few pixels into longer chains.
    /// m_EdgeCrossRefs maps each edge index to its chain index, and 0 means the edge is not yet
    /// linked.
    /// </summary>
    internal class CLinkedEdges
    {
        public CCannyEdge GetCanny()
        {
            return m_pCanny;
        }

        private CCannyEdge m_pCanny;
        private CTypedPtrArray<CEdgeChain> m_LinkedEdgeArray = new CTypedPtrArray<CEdgeChain>();
        private CArray<ushort> m_EdgeCrossRefs = new CArray<ushort>();

        private const int SMALLEST_GAP = 4;

        public CLinkedEdges(CCannyEdge pCanny)
        {
            m_pCanny = pCanny;
        }

        public bool LinkEdges(
                )
        {
            if (m_pCanny == null)
            {
                return false; // error
            }

            // allocate enough memory for the edges
            m_EdgeCrossRefs.RemoveAll();
            int nNoOfEdges = m_pCanny.GetNoOfEdges();
            m_EdgeCrossRefs.SetSize(nNoOfEdges);


            // clear out any old edges
            for (int i = 0; i < nNoOfEdges; i++)
            {
                // Edge index 0 and chain 0 act as "none". This is why a placeholder chain is added
                // first and the loop starts at 1.
                m_EdgeCrossRefs[i] = 0; //it is 0
            }

            // and the old chains
            m_LinkedEdgeArray.RemoveAll();
            CEdgeChain pChain = new CEdgeChain();
            m_LinkedEdgeArray.Add(pChain);

            // some neat tricks for image indexing
            int width = m_pCanny.GetImageDetails().Width;
            int width2 = width * 2;
            int width3 = width * 3;

            // the joining priorities
            int[] iPriorityOffset = new int[]{
            1, width, -1, -width ,
            width + 1, width - 1, -width - 1 ,-width + 1,
            2, width2, -2, -width2 ,
            width + 2, width2 + 1, width2 - 1 , width - 2, -width - 2, -width2 - 1, -width2 + 1,-width + 2,
            width2 + 2 ,width2 - 2, -width2 - 2, -width2 + 2,
            3, width3, -3, -width3
            };

            // for all the edges
            for (int i = 1; i < nNoOfEdges; i++)
            {

                //if this edge is not already connected to another!
                if (m_EdgeCrossRefs[i] == 0)
                {

                    // we are putting it into a chain created from the pEdgeString
                    // so make a cross reference
                    m_EdgeCrossRefs[i] = (ushort)m_LinkedEdgeArray.GetSize(); //(ushort)m_LinkedEdgeArray.GetSize()  is the index of the chain

                    //Create a new chain
                    CEdgeChain pNewChain = new CEdgeChain(m_pCanny.GetEdge(i));


                    // keep going until the chain does not grow
                    bool bChainGrew = false;
                    do
                    {
                        bChainGrew = false;
                        // get the start/end points so we can look for extensions
                        CPoint ptStart = pNewChain.GetPoint(0);
                        CPoint ptEnd = pNewChain.GetPoint(pNewChain.GetSize() - 1);

                        // convert them to a raster index
                        int iStart = ptStart.x + ptStart.y * width;
                        int iEnd = ptEnd.x + ptEnd.y * width;

                        // look through our known edge match offsets

                        ushort wMaybeIndex = 0;
                        for (int iPri = 0; iPri < 28; iPri++)
                        {

                            //get the offset we want to look for
                            int iPriEnd = iPriorityOffset[iPri];
                            // The offset is applied to the raster index, so near the left or right
                            // border it can land on the opposite side of the adjacent row.
                            wMaybeIndex = m_pCanny.GetEdgeIndex(iEnd + iPriEnd);

                            // did we find an edge & it has not been included
                            // watch that we do not get edges going all the way around the image!
                            // so we will only do a link if it is within a few pixels only.
                            if (wMaybeIndex != 0 && m_EdgeCrossRefs[wMaybeIndex] == 0)
                            {
                                CPoint ptMaybe;
                                ptMaybe.x = (iEnd + iPriEnd) % width;
                                ptMaybe.y = (iEnd + iPriEnd) / width;

                                // The column check rejects such wraps. It breaks out of the whole
                                // priority search rather than skipping one offset, so this end
                                // stops growing for this pass.
                                if (Math.Abs(ptMaybe.x - ptEnd.x) > SMALLEST_GAP)
                                {
                                    break;
                                }

                                // start or end aligned?
                                CEdgeChain pMaybeChain = m_pCanny.GetEdge(wMaybeIndex);
                                if (ptMaybe == pMaybeChain.GetPoint(0))
                                {
                                    // The flag says whether the matched fragment is added
                                    // reversed. A fragment joined at its own start is added
                                    // forward; one joined at its own end is added reversed.
                                    pNewChain.AddPointsToEnd(pMaybeChain, false);

                                    // so this edge is being linked to the pNewChain
                                    m_EdgeCrossRefs[wMaybeIndex] = (ushort)m_LinkedEdgeArray.GetSize();
                                    bChainGrew = true;
                                    break;
                                }
                                else if (ptMaybe == pMaybeChain.GetPoint(pMaybeChain.GetSize() - 1))
                                {
                                    pNewChain.AddPointsToEnd(pMaybeChain, true);

                                    // so this edge is being linked to the pNewChain
                                    m_EdgeCrossRefs[wMaybeIndex] = (ushort)m_LinkedEdgeArray.GetSize();
                                    bChainGrew = true;
                                    break;
                                }
                            }

                            // look along the start to see if we can grow this chain!
                            wMaybeIndex = m_pCanny.GetEdgeIndex(iStart + iPriEnd);
                            if (wMaybeIndex != 0 && m_EdgeCrossRefs[wMaybeIndex] == 0)
                            {
                                CPoint ptMaybe;
                                ptMaybe.x = (iStart + iPriEnd) % width;
                                ptMaybe.y = (iStart + iPriEnd) / width;

                                if (Math.Abs(ptMaybe.x - ptStart.x) > SMALLEST_GAP)
                                {
                                    break;
                                }

                                CEdgeChain pMaybeChain = m_pCanny.GetEdge(wMaybeIndex);
                                if (ptMaybe == pMaybeChain.GetPoint(0))
                                {
                                    pNewChain.AddPointsToStart(pMaybeChain, false);

                                    // so this edge is being linked to the pNewChain
                                    m_EdgeCrossRefs[wMaybeIndex] = (ushort)m_LinkedEdgeArray.GetSize();
                                    bChainGrew = true;
                                    break;
                                }
                                else if (ptMaybe == pMaybeChain.GetPoint(pMaybeChain.GetSize() - 1))
                                {
                                    pNewChain.AddPointsToStart(pMaybeChain, true);

                                    // so this edge is being linked to the pNewChain
                                    m_EdgeCrossRefs[wMaybeIndex] = (ushort)m_LinkedEdgeArray.GetSize();
                                    bChainGrew = true;
                                    break;
                                }
                            }
                        } //for -28 possible matches.

                    } while (bChainGrew);

                    // Only the first edge's chain record is added. Absorbed edges only point to it
                    // through the cross-references.
                    m_LinkedEdgeArray.Add(pNewChain);

                }//if this edge is not already connected to another
            }

            Port.compareToReference("linked-edge-count",
                new int[] { m_LinkedEdgeArray.GetSize() },
                s => int.Parse(s));

            return true;
        }//LinkEdges


        public ushort GetIndex(
            CPoint point)
        {
            int width = m_pCanny.GetImageDetails().Width;
            int height = m_pCanny.GetImageDetails().Height;

            // Points outside the image map to chain 0, meaning none.
            if (point.x < 0 || point.x >= width || point.y < 0 || point.y >= height)
            {
                return 0; // we are off the scale...
            }

            int index = point.x + point.y * width;
            ushort wCannyIndex = 0;
            if (m_pCanny != null)
            {
                wCannyIndex = m_pCanny.GetEdgeIndex(index);
            }

            return m_EdgeCrossRefs[wCannyIndex];
        }

        public int GetNoOfLinkedEdges()
        {
            return m_LinkedEdgeArray.GetSize();
        }

        public CEdgeChain GetEdge(int Index)
        {
            if (Index < 0 || Index > m_LinkedEdgeArray.GetUpperBound())
            {
                return null;
            }

            return m_LinkedEdgeArray.GetAt(Index);
        }
    }
}
