/*
 * Keeps an ordered list of CLaneGap objects, a parallel array of x spacings between neighbouring
 * gaps, and the CLaneCtr centre lines built from pairs of neighbouring gaps. Gaps enter through
 * AddGapToEnd and AddGapToStart, which keep the spacing array one entry shorter than the gap list.
 * SetSpacing turns those spacings into a typical spacing that many later steps read.
 * CheckGapSpacing sets gap confidences by stepping outward from the anchor pair GetBestSpace
 * picks, and TidyGaps then drops low-confidence gaps and fills wide holes with new ones.
 * FitGapsToSpreadCurves moves each gap's handles onto peaks of spread and edge transforms, and
 * SetLaneCtrs derives centres from the gaps' handles.
 */
using System;

namespace CALTADEX.Port.D
{
    internal class CLaneGapList
    {
        /// <summary>
        /// Gaps in list order; every spacing and index calculation in this class treats
        /// neighbouring entries as neighbours in x, comparing their x at GetPosition(0).
        /// </summary>
        protected CTypedPtrList<CLaneGap> m_LaneGaps = new CTypedPtrList<CLaneGap>();
        /// <summary>
        /// Centre lines appended by SetLaneCtrs, one per neighbouring pair of gaps;
        /// GetLaneXPosition, GetBestCtrs and GetFitType index into it.
        /// </summary>
        protected CTypedPtrList<CLaneCtr> m_LaneCtrs = new CTypedPtrList<CLaneCtr>();
        /// <summary>
        /// Entry i is x of gap i+1 minus x of gap i at GetPosition(0). The add methods and TidyGaps
        /// keep it one entry shorter than m_LaneGaps, and SetSpacing and GetBestSpace read it by
        /// index on that basis.
        /// </summary>
        protected CArray<int> m_Spacings = new CArray<int>();
        /// <summary>
        /// Typical spacing. Zero means not yet derived, and several methods call SetSpacing when
        /// they find it zero.
        /// </summary>
        protected int m_Spacing;
        /// <summary>
        /// Written only through SetGapWidth, which clamps it below the spacing; SetLaneCtrs and
        /// FitRowToVerticalEdges read it.
        /// </summary>
        protected int m_GapWidth;

        /// <summary>
        /// Degrees-to-radians factor used by CalcAngleIncrement.
        /// </summary>
        private const double PI_OVER_180 = 0.017453292;

        public CLaneGapList()
        {
            // Both start at zero, the value that makes later callers derive the spacing on demand.
            m_Spacing = m_GapWidth = 0;
        }

        #region Get_and_Set

        public int GetNoOfGaps() { return (m_LaneGaps.GetCount()); }
        /// <summary>
        /// Counts centre lines, so it stays zero until SetLaneCtrs has run.
        /// </summary>
        public int GetNoOfLanes() { return (m_LaneCtrs.GetCount()); }
        public int GetGapWidth() { return (m_GapWidth); }

        #endregion

        /// <summary>
        /// Empties gaps, spacings and centres together and zeroes both widths, so the next spacing
        /// request is derived afresh instead of reusing the old list's value.
        /// </summary>
        public void Clear()
        {
            m_LaneGaps.GetHeadPosition();
            m_LaneGaps.RemoveAll();
            m_Spacings.RemoveAll();
            m_LaneCtrs.RemoveAll();
            m_Spacing = m_GapWidth = 0;
        }

        /// <summary>
        /// With spacing &lt;= 0 the typical spacing is derived by SetSpacing and the anchor pair
        /// must be neighbours; a positive spacing is taken as given, provided there are at least
        /// two gaps, and the anchors may then span several spacings. Anchors get confidence 100,
        /// gaps found near whole multiples of the spacing while walking outward get 50, and every
        /// other gap gets 0. If no anchor pair is found, the spacing is reset to zero and
        /// confidences are left unchanged. TidyGaps acts on these values.
        /// </summary>
        public void CheckGapSpacing(int spacing = 0)
        {
            bool found = false;

            if (spacing <= 0)
            {
                found = SetSpacing();
            }
            else
            {
                if (m_LaneGaps.GetCount() > 1)
                {
                    m_Spacing = spacing;
                    found = true;
                }
            }

            if (found)
            {
                // SetSpacing can return true yet store zero when the chosen middle spacings are
                // zero; then no gap is marked.
                if (m_Spacing != 0)
                {
                    int left, right;
                    if (spacing <= 0)
                    {
                        found = GetBestSpace(out left, out right);
                    }
                    else
                    {
                        found = GetBestSpace(out left, out right, false);
                    }
                    if (found == false)
                    {
                        m_Spacing = 0;
                        return;
                    }

                    int   pos1, pos2;
                    // Tolerance per spacing step, widened below by the number of steps: with
                    // spacing 50 the slack is 10, so a gap two steps away may sit up to 20 from
                    // its expected x.
                    int   slack = m_Spacing / 5;
                    CLaneGap pLaneGap;

                    // Check the gaps from "right" towards the end of the array
                    POSITION<CLaneGap> pos = m_LaneGaps.FindIndex(right);
                    if (pos != null)
                    {
                        // FindIndex positions on the right anchor. GetNext returns that anchor and
                        // moves pos to the gap after it, so the loop starts beyond the anchor.
                        // pos1 holds the x of the last accepted gap.
                        pLaneGap = m_LaneGaps.GetNext(ref pos);
                        pLaneGap.SetConfidence(100);
                        pos1 = pLaneGap.GetPosition(0).x;
                        while (pos != null)
                        {
                            pLaneGap = m_LaneGaps.GetNext(ref pos);
                            pLaneGap.SetConfidence(0);
                            pos2 = pLaneGap.GetPosition(0).x;
                            // n is the distance rounded to the nearest whole number of spacings,
                            // and limit is where the nth step should land. Example: pos1 100,
                            // spacing 50 and pos2 205 give 2.1 + 0.5, so n is 2, del 20 and limit
                            // 200, and |205 - 200| = 5 passes. A gap closer than half a spacing
                            // gets n 0 and del 0, so it passes only at exactly pos1.
                            int n = (int)(((pos2 - pos1) / (float)m_Spacing) + 0.5);
                            int del = slack * n;
                            int limit = pos1 + m_Spacing * n;
                            if (System.Math.Abs(pos2 - limit) <= del)
                            {
                                // Once one gap is inside the window, later gaps still inside the
                                // same window compete with it and the highest GetValue wins; the
                                // scan stops at the first gap outside. tmp is a separate cursor,
                                // so the outer walk still visits those later gaps afterwards.
                                POSITION<CLaneGap> tmp = pos;
                                bool? bBeyondSlack = false;
                                CLaneGap pBestGap = pLaneGap;
                                int bestVal = (int)pLaneGap.GetValue();
                                while (tmp != null && (bBeyondSlack == false))
                                {
                                    pLaneGap = m_LaneGaps.GetNext(ref tmp);
                                    if (System.Math.Abs(pLaneGap.GetPosition(0).x - limit) > del)
                                    {
                                        bBeyondSlack = true;
                                    }
                                    else
                                    {
                                        int tmpVal = (int)pLaneGap.GetValue();
                                        if (tmpVal > bestVal)
                                        {
                                            pBestGap = pLaneGap;
                                            bestVal = tmpVal;
                                        }
                                    }
                                }
                                // The winner becomes the new reference. When the outer walk later
                                // reaches it, its distance is zero, so n and del are zero and it
                                // passes with limit at its own x and is marked 50 again. The
                                // losers in the window end at 0, because they fail the zero-width
                                // test against the new reference unless they share its x.
                                pBestGap.SetConfidence(50);
                                pos1 = pBestGap.GetPosition(0).x;
                            }
                        }
                    }

                    // Check the gaps from "left" towards the start of the array
                    POSITION<CLaneGap> pos3 = m_LaneGaps.FindIndex(left);
                    if (pos3 != null)
                    {
                        // Mirror of the right-hand walk: GetPrev returns the left anchor and moves
                        // pos3 to the gap before it, distances are measured leftwards from pos1,
                        // and limit steps down by whole spacings.
                        pLaneGap = m_LaneGaps.GetPrev(ref pos3);
                        pLaneGap.SetConfidence(100);
                        pos1 = pLaneGap.GetPosition(0).x;
                        while (pos3 != null)
                        {
                            pLaneGap = m_LaneGaps.GetPrev(ref pos3);
                            pLaneGap.SetConfidence(0);
                            pos2 = pLaneGap.GetPosition(0).x;
                            int n = (int)(((pos1 - pos2) / (float)m_Spacing) + 0.5);
                            int del = slack * n;
                            int limit = pos1 - m_Spacing * n;
                            if (System.Math.Abs(pos2 - limit) <= del)
                            {
                                POSITION<CLaneGap> tmp = pos3;
                                bool? bBeyondSlack = false;
                                CLaneGap pBestGap = pLaneGap;
                                int bestVal = (int)pLaneGap.GetValue();
                                while (tmp != null && bBeyondSlack == false)
                                {
                                    pLaneGap = m_LaneGaps.GetPrev(ref tmp);
                                    if (System.Math.Abs(pLaneGap.GetPosition(0).x - limit) > del)
                                    {
                                        bBeyondSlack = true;
                                    }
                                    else
                                    {
                                        int tmpVal = (int)pLaneGap.GetValue();
                                        if (tmpVal > bestVal)
                                        {
                                            pBestGap = pLaneGap;
                                            bestVal = tmpVal;
                                        }
                                    }
                                }
                                pBestGap.SetConfidence(50);
                                pos1 = pBestGap.GetPosition(0).x;
                            }
                        }
                    }

                    // Gaps strictly between the anchors are set to 0; when the anchors are
                    // neighbours this range is empty. With a given spacing the anchors can be
                    // several gaps apart, and the gaps between them are then left for TidyGaps to
                    // remove.
                    for (int ii = left + 1; ii < right; ii++)
                    {
                        POSITION<CLaneGap> pLg = m_LaneGaps.FindIndex(ii);
                        pLaneGap = m_LaneGaps.GetAt(pLg);
                        pLaneGap.SetConfidence(0);
                    }
                }
            }
        }

        /// <summary>
        /// Two passes over the list. The first, from tail to head, removes every gap with
        /// confidence below 34, so 0s go while 50s and 100s stay and are reset to 50, and it merges
        /// spacing entries so m_Spacings stays one shorter than the gap list. The second runs only
        /// with a nonzero typical spacing and inserts evenly spaced confidence-0 gaps wherever
        /// neighbours are two or more spacings apart. Returns true only if that second pass
        /// inserted a gap.
        /// </summary>
        public bool TidyGaps()
        {
            bool bGapsAdded = false;
            CLaneGap pLaneGap;
            POSITION<CLaneGap> pos = m_LaneGaps.GetTailPosition();
            POSITION<CLaneGap> pos2 = pos;
            // endOfSpacings is the last valid spacing index. index is the spacing to the left of
            // the visited gap, that is its list position minus one. Both drop as the walk and the
            // removals proceed.
            int endOfSpacings = m_LaneGaps.GetCount() - 1 - 1;
            int index = endOfSpacings;

            // Delete unreliable gaps
            while (pos != null)
            {
                // pos2 keeps the visited gap's position. GetPrev has already moved pos to the
                // previous gap, so removing pos2 leaves the walk intact.
                pos2 = pos;
                pLaneGap = m_LaneGaps.GetPrev(ref pos);
                if (pLaneGap.GetConfidence() < 34)
                {
                    // A gap with spacings on both sides folds them into one. With spacings [a, b,
                    // c] and the third gap removed, index is 1 and the result is [a, b + c].
                    if ((index >= 0) && (index < endOfSpacings))
                    {
                        m_Spacings[index] += m_Spacings[index + 1];
                        m_Spacings.RemoveAt(index + 1);
                        endOfSpacings--;
                    }
                    else if (index == -1)
                    {
                        // The head gap has only the spacing to its right, and that spacing is
                        // dropped.
                        if (m_Spacings.GetSize() > 0)
                        {
                            m_Spacings.RemoveAt(0);
                        }
                        endOfSpacings--;
                    }
                    else if (index == endOfSpacings)
                    {
                        // A gap that is currently last, either the tail or one whose right-hand
                        // neighbours were all removed, has only the spacing to its left, and that
                        // spacing is dropped.
                        m_Spacings.RemoveAt(index);
                        endOfSpacings--;
                    }
                    m_LaneGaps.RemoveAt(pos2);
                }
                else
                {
                    pLaneGap.SetConfidence(50);
                }
                index--;
            }

            // Add gaps
            if (m_Spacing != 0)
            {
                pos = m_LaneGaps.GetHeadPosition();
                // lastPos is the x of the previous kept gap, and index below is the spacing to the
                // left of the gap being visited.
                int lastPos = 0;
                if (pos != null)
                {
                    pLaneGap = m_LaneGaps.GetNext(ref pos);
                    lastPos = pLaneGap.GetPosition(0).x;
                }

                index = 0;
                while (pos != null)
                {
                    pos2 = pos;
                    pLaneGap = m_LaneGaps.GetNext(ref pos);
                    int x = pLaneGap.GetPosition(0).x;
                    int delta = x - lastPos;

                    // Rounded number of typical spacings in the distance; n - 1 gaps are inserted.
                    // Example: delta 151 with spacing 50 gives 3.02 + 0.5, so n is 3 and stepSize
                    // 50. Gaps go at lastPos + 50 and + 100, and the spacings become 50, 50 and
                    // 51, with the integer remainder staying in the last. A distance of 74 rounds
                    // to 1 and adds nothing; 75 rounds to 2.
                    int n = (int)((delta / (float)m_Spacing) + 0.5);
                    if (n > 1)
                    {
                        int stepSize = delta / n;
                        CPoint pt;
                        pt.y = pLaneGap.GetPosition(0).y;
                        for (int ii = 1; ii < n; ii++)
                        {
                            pt.x = lastPos + stepSize * ii;
                            // New gaps take the current gap's y, length and boundary. Each is
                            // inserted just before the current gap, so they land in ascending x
                            // between lastPos and x, and the matching spacing entry is split in
                            // step.
                            CLaneGap pNewGap = new CLaneGap(pt, pLaneGap.GetLength(), pLaneGap.GetBoundary());
                            pNewGap.SetConfidence(0);
                            m_LaneGaps.InsertBefore(pos2, pNewGap);
                            bGapsAdded = true;

                            m_Spacings[index] -= stepSize;
                            m_Spacings.InsertAt(index, stepSize);
                            index++;
                        }
                    }
                    lastPos = x;
                    index++;
                }
            }
            return (bGapsAdded);
        }

        /// <summary>
        /// Records the distance from the current tail before appending, and the first gap adds no
        /// spacing. The distance is signed, so a gap added to the left of the tail yields a
        /// negative spacing.
        /// </summary>
        public void AddGapToEnd(CLaneGap pLaneGap)
        {
            if (m_LaneGaps.GetCount() > 0)
            {
                CLaneGap pTmpGap = m_LaneGaps.GetTail();
                int space = pLaneGap.GetPosition(0).x - pTmpGap.GetPosition(0).x;
                m_Spacings.Add(space);
            }

            m_LaneGaps.AddTail(pLaneGap);
        }

        /// <summary>
        /// Mirror of AddGapToEnd: the distance from the new gap to the current head is inserted at
        /// the front of the spacing array.
        /// </summary>
        public void AddGapToStart(CLaneGap pLaneGap)
        {
            if (m_LaneGaps.GetCount() > 0)
            {
                CLaneGap pTmpGap = m_LaneGaps.GetHead();
                int space = pTmpGap.GetPosition(0).x - pLaneGap.GetPosition(0).x;
                m_Spacings.InsertAt(0, space);
            }

            m_LaneGaps.AddHead(pLaneGap);
        }

        // Sets the "Typical" Spacing 
        public bool SetSpacing()
        {
            // Needs at least two gaps; otherwise it returns false and leaves m_Spacing unchanged.
            // It first takes the median of the spacings, averaging the two middle values for an
            // even count. It then takes the median again over only the sorted values from the
            // first that reaches half that median to the last below twice it, so spacings from a
            // missed or an extra gap drop out.
            bool bAnswer;
            if (m_LaneGaps.GetCount() < 2)
            {
                bAnswer = false;
            }
            else
            {
                int nSpacings = m_LaneGaps.GetCount() - 1;
                int[] pValues = new int[nSpacings];

                for (int ii = 0; ii < nSpacings; ii++)
                    pValues[ii] = m_Spacings[ii];

                System.Array.Sort(pValues);

                if ((nSpacings % 2) != 0)
                {
                    m_Spacing = pValues[nSpacings / 2];
                }
                else
                {
                    m_Spacing = (pValues[nSpacings / 2 - 1] + pValues[(nSpacings / 2)]) / 2;
                }

                // Calc spacing from inner spacings...
                int start = 0;
                // Example: sorted spacings 10, 48, 50, 52 and 200 give a median of 50; start lands
                // on 48 and end on 52, so three values remain and the result is 50. If no value
                // reaches half the median, start stays 0; if none is below twice it, end stays at
                // the last.
                for (int ii = 0; ii < nSpacings; ii++)
                {
                    if (pValues[ii] >= (m_Spacing / 2))
                    {
                        start = ii;
                        break;
                    }
                }

                int end = nSpacings - 1;
                for (int ii = nSpacings - 1; ii >= 0; ii--)
                {
                    if (pValues[ii] < (m_Spacing * 2))
                    {
                        end = ii;
                        break;
                    }
                }

                int nn = end - start + 1;

                int mid = (start + end) / 2;

                if ((nn % 2) != 0)
                {
                    m_Spacing = pValues[mid];
                }
                else
                {
                    m_Spacing = (pValues[mid] + pValues[mid + 1]) / 2;
                }

                bAnswer = true;
            }
            return (bAnswer);
        }

        // Identifies the "Best" Space in the Gaplist
        public bool GetBestSpace(out int pLeft, out int pRight, bool bAdjacentOnly = true)
        {
            // Returns gap indices pLeft < pRight of an anchor pair whose distance is near the
            // typical spacing, with high GetValue at both ends and close to the middle of the
            // list. With fewer than two gaps it returns false and both stay -1; with exactly two
            // it returns 0 and 1 at once. In adjacent mode only neighbouring gaps are candidates;
            // otherwise a pair may span several spacings.
            pLeft = pRight = -1;
            int nGaps, nOktoGaps = 0;
            int nSpacings = m_LaneGaps.GetCount() - 1;
            if (nSpacings < 1)
            {
                pLeft = pRight = -1;
                return false;
            }
            else
            {
                if (nSpacings == 1)
                {
                    pLeft = 0;
                    pRight = 1;
                    return true;
                }
                else
                {
                    int[] pValues, pOrder;

                    if (bAdjacentOnly == false)
                    {
                        // pSpacings is a table of nSpacings rows of nSpacings entries. In row gap,
                        // column i holds the sum of gap + 1 spacings starting at i, so that pair
                        // runs from gap i to gap i + gap + 1, and columns past the end stay 0.
                        // Building stops at the first row whose filled entries all reach twice the
                        // typical spacing, and only the rows before it become candidates; if no
                        // row stops it, every row is a candidate.
                        nGaps = nSpacings * nSpacings;
                        int[] pSpacings = new int[nGaps];

                        for (int ii = 0; ii < nGaps; ii++)
                            pSpacings[ii] = 0;

                        // First create the gaps ...
                        int gap = 0;
                        int jj = 0;
                        do
                        {
                            bool bOkGap = true;
                            for (int ii = 0; ii < nSpacings; ii++)
                            {
                                if ((ii + gap) < nSpacings)
                                {
                                    for (int kk = 0; kk <= gap; kk++)
                                    {
                                        pSpacings[ii + jj] += m_Spacings[ii + kk];
                                    }
                                    if (pSpacings[ii + jj] < (m_Spacing * 2))
                                    {
                                        bOkGap = false;
                                    }
                                }
                            }

                            if (bOkGap)
                            {
                                // Example: spacings 50, 20, 30 and 50 with a typical spacing of
                                // 50. Row 0 holds 50, 20, 30, 50 and fails; row 1 holds 70, 50, 80
                                // and fails; row 2 holds 100, 100 and passes. So rows 0 and 1,
                                // eight entries, become candidates.
                                nGaps = nSpacings * gap;
                                break;
                            }
                            gap++;
                            jj += nSpacings;
                        } while (gap < nSpacings);

                        // If the first row already qualifies, no candidates remain. This path
                        // returns false.
                        if (nGaps == 0)
                        {
                            pLeft = pRight = -1;
                            return false;
                        }

                        // Calc how close the gaps are to the typical spacings ....
                        pValues = new int[nGaps];
                        for (int ii = 0; ii < nGaps; ii++)
                        {
                            // Empty table cells score Int32.MaxValue so they sort last.
                            if (pSpacings[ii] != 0)
                            {
                                pValues[ii] = System.Math.Abs(pSpacings[ii] - m_Spacing);
                            }
                            else
                            {
                                pValues[ii] = Int32.MaxValue;
                            }
                        }
                    }
                    else
                    {
                        // In adjacent mode each candidate is a single spacing, and its index
                        // equals its left gap's index.
                        nGaps = nSpacings;
                        pValues = new int[nGaps];
                        for (int ii = 0; ii < nGaps; ii++)
                        {
                            pValues[ii] = System.Math.Abs(m_Spacings[ii] - m_Spacing);
                        }
                    }

                    // Create the order array...
                    pOrder = new int[nGaps];

                    for (int ii = 0; ii < nGaps; ii++)
                        pOrder[ii] = ii;

                    // Sort them ...
                    SORT.SortArrayAscending(pValues, pOrder, 0, nGaps - 1);

                    // Create slack ...
                    int slack = m_Spacing / 10;
                    // After sorting by closeness, the candidates kept are the leading run within a
                    // tenth of the spacing. The first candidate is kept even when it exceeds that
                    // slack.
                    nOktoGaps = nGaps;
                    for (int ii = 1; ii < nGaps; ii++)
                    {
                        if (pValues[ii] > slack)
                        {
                            nOktoGaps = ii;
                            break;
                        }
                    }

                    int[] pScore = new int[nOktoGaps];
                    for (int ii = 0; ii < nOktoGaps; ii++)
                    {
                        // A candidate index encodes its left gap as the index modulo nSpacings and
                        // its extra span k as the index divided by nSpacings, so its right gap is
                        // left + k + 1. The score adds the two end gaps' GetValue.
                        int left = pOrder[ii] % nSpacings;
                        int k = pOrder[ii] / nSpacings;

                        CLaneGap pThisGap = GetGapAtIndex(left);
                        CLaneGap pNextGap = GetGapAtIndex(left + k + 1);

                        pScore[ii] = (int)(pThisGap.GetValue() + pNextGap.GetValue());
                    }

                    SORT.SortArrayDescending(pScore, pOrder, 0, nOktoGaps - 1);

                    // Only the top-scoring half plus one of the kept candidates go on: 1 stays 1,
                    // 3 becomes 2 and 4 becomes 3.
                    nOktoGaps = (nOktoGaps / 2) + 1;

                    float limit;
                    // Among those, the pair whose centre in spacing units, left + k/2, is nearest
                    // the middle index nMid wins, and the strict comparison keeps the
                    // higher-scoring pair on a tie. Example: five spacings give nMid 2, so a pair
                    // with left 2 and k 0 beats one with left 1 and k 1, whose centre is 1.5.
                    float nMid = (nSpacings - 1) / 2.0f;
                    limit = nSpacings;
                    for (int ii = 0; ii < nOktoGaps; ii++)
                    {
                        int left = pOrder[ii] % nSpacings;
                        int k = pOrder[ii] / nSpacings;

                        float newVal = (float)System.Math.Abs((left + ((float)k / 2)) - nMid);
                        if (newVal < limit)
                        {
                            limit = newVal;
                            pLeft = left;
                            pRight = left + k + 1;
                        }
                    }
                }
            }
            return (true);
        }

        // Converts from a spacing index to a position in the linked list 
        public CLaneGap GetGapAtIndex(int index)
        {
            // Returns null for an index outside the list as well as when FindIndex finds nothing;
            // GetBestSpace passes left + k + 1 here.
            if ((index < 0) || (index >= m_LaneGaps.GetCount()))
            {
                return null;
            }

            POSITION<CLaneGap> pos = m_LaneGaps.FindIndex(index);
            if (pos != null)
            {
                return (m_LaneGaps.GetAt(pos));
            }
            else
            {
                return (null);
            }
        }

        public double GetAverageValue()
        {
            // Mean of GetValue over all gaps. An empty list returns 0 before any division.
            int nCount = m_LaneGaps.GetCount();
            POSITION<CLaneGap> pos;
            double dSum = 0;
            if (nCount <= 0)
            {
                return (0);
            }

            pos = m_LaneGaps.GetHeadPosition();
            while (pos != null)
            {
                CLaneGap pLaneGap = m_LaneGaps.GetNext(ref pos);
                dSum += pLaneGap.GetValue();
            }
            return (dSum / nCount);
        }

        // Creates the Lane Centre Lines ...
        public void SetLaneCtrs()
        {
            // Builds one centre line per neighbouring pair of gaps. It pairs their handles in list
            // order, up to the shorter handle list, and takes integer midpoints of their
            // coordinates. Centres are appended without removing earlier ones; Clear is what
            // empties m_LaneCtrs. Every centre gets the same slack, the typical spacing minus the
            // gap width, and the spacing is derived first if it is still zero.
            CList<CDrawingHandle> pPrevHandles = null;
            int nPrevHandles = 0;
            CList<CDrawingHandle> pHandles;
            CLaneGap pLaneGap;

            POSITION<CLaneGap> pos = m_LaneGaps.GetHeadPosition();
            if (pos != null)
            {
                pLaneGap = m_LaneGaps.GetNext(ref pos);
                pPrevHandles = pLaneGap.GetHandles();
                nPrevHandles = pPrevHandles.GetCount();
            }

            if (m_Spacing == 0)
            {
                SetSpacing();
            }
            int slack = m_Spacing - m_GapWidth;

            while (pos != null)
            {
                pLaneGap = m_LaneGaps.GetNext(ref pos);
                pHandles = pLaneGap.GetHandles();
                int nHandles = pHandles.GetCount();

                int nCtrs = Math.Min(nPrevHandles, nHandles);
                POSITION<CDrawingHandle> pos1 = pPrevHandles.GetHeadPosition();
                POSITION<CDrawingHandle> pos2 = pHandles.GetHeadPosition();
                CDrawingHandle pHandle;
                CList<CDrawingHandle> pCtrs = new CList<CDrawingHandle>();
                for (int ii = 0; ii < nCtrs; ii++)
                {
                    pHandle = pPrevHandles.GetNext(ref pos1);
                    CDrawingHandle pHandle_2 = pHandles.GetNext(ref pos2);
                    CPoint ctr;
                    CPoint pt1 = pHandle.GetCoord();
                    CPoint pt2 =pHandle_2.GetCoord();
                    // Example: handles at (100, 40) and (151, 40) give a centre at (125, 40),
                    // since the sum is halved in integer arithmetic.
                    ctr.x = (pt1.x + pt2.x) / 2;
                    ctr.y = (pt1.y + pt2.y) / 2;
                    CDrawingHandle pCtr = new CDrawingHandle(ctr.x, ctr.y, false, false);
                    pCtrs.AddTail(pCtr);
                }
                CLaneCtr pLaneCtr = new CLaneCtr(pCtrs, slack);
                m_LaneCtrs.AddTail(pLaneCtr);
                pCtrs.RemoveAll();

                pPrevHandles = pHandles;
                nPrevHandles = nHandles;
            }
        }

        // This function generates normalisation parameters so that freehand lines drawn
        // by the operator to identify lane bottoms can be applied to find lane edges.
        // The whole GapList should be resolved before this happens.
        public void NormaliseLanePositions(CFloatMatrix Normalisations, int MatrixWidth, int MatrixHeight)
        {
            // For each handle row, the head gap's handle x maps to 0 and the tail gap's to 1, and
            // each gap gets its handle's x placed linearly between them, stored as
            // Normalisations[gap, row]. Example: head 100 and tail 500 give a gap at 300 the value
            // 0.5. FitGapsToSpreadCurves asks for handle 0 only, and the fitters use that column
            // to place interior gaps between two end positions.
            RowStruct[] pRows = new RowStruct[MatrixHeight];

            CLaneGap pLeftGap = m_LaneGaps.GetHead();
            CLaneGap pRghtGap = m_LaneGaps.GetTail();
            for (int ii = 0; ii < MatrixHeight; ii++)
            {
                pRows[ii].left = pLeftGap.GetHandlePos(ii).x;
                pRows[ii].rght = pRghtGap.GetHandlePos(ii).x;
                // Stored as float so the division below is done in floating point and not
                // truncated.
                pRows[ii].rght_minus_left = pRows[ii].rght - pRows[ii].left;
            }

            int col = 0;
            POSITION<CLaneGap> pos = m_LaneGaps.GetHeadPosition();
            while ((pos != null) && (col < MatrixWidth))
            {
                CLaneGap pGap = m_LaneGaps.GetNext(ref pos);
                for (int row = 0; row < MatrixHeight; row++)
                {
                    //  position across - left(row) divided by (r-l)(row)
                    float norm = (pGap.GetHandlePos(row).x - pRows[row].left) / pRows[row].rght_minus_left;
                    Normalisations[col, row] = norm;
                }
                col++;
            }
        }

        // This function adjusts the gap positions in x so that they are closely aligned with spreads
        public void FitGapsToSpreadCurves(CSpreadTransform pCurves, CEdgeTransitionTransform pEdgeCurves, int TopAdj, int MidAdj, int BtmAdj, eAutoLaneType LaneType)
        {
            // Each integer selects an eRowAdj mode: 0 moves each gap on its own, 1 moves the row
            // as a straight line between its end gaps, and 2 is the alternative handled below.
            // pPositions holds one x per gap per spread row, starting at each gap's x at
            // GetPosition(0), and rows 0, 1 and 2 are treated as top, middle and bottom. pAdjusted
            // flags which entries were fitted and may feed the curve fit.
            eRowAdj topAdjType = (eRowAdj)TopAdj;
            eRowAdj midAdjType = (eRowAdj)MidAdj;
            eRowAdj btmAdjType = (eRowAdj)BtmAdj;

            int i, j;

            int NoOfLanes = m_LaneGaps.GetCount();
            int NoOfSpreads = pCurves.GetNoOfCurves();

            CFloatMatrix pPositions = new CFloatMatrix(NoOfLanes, NoOfSpreads);

            InitialiseMatrix(pPositions, NoOfLanes, NoOfSpreads);
            IntegerMatrix pAdjusted = new IntegerMatrix(NoOfLanes, NoOfSpreads);
            for (i = 0; i < NoOfLanes; ++i)
            {
                for (j = 0; j < NoOfSpreads; ++j)
                {
                    pAdjusted[i, j] = 1;
                }
            }

            // First calc allowed vertical movement for each row
            int rows_in_range = 15;  // three specified - don't change
            double fraction = 0.25;
            // With the factor 0.25 the search range is about a quarter of the spacing. Example:
            // spacing 40 gives increment 1 and 15 steps, so MaxMovement is 7; spacing 100 gives
            // increment 4 and MaxMovement 28; spacing 20 gives increment 1 with steps cut to 11,
            // so MaxMovement is 5.
            int y_increment = CalcHorzIncrement(fraction, ref rows_in_range);
            int MaxMovement = y_increment * (rows_in_range / 2);

            // Prepare for options ...
            // Use all three lane ends to check fit
            int angle_values = 11;
            double MaxAngle = 5;  // degrees ...
            int angle_increment = 0;
            int MaxXMovement = 0;
            // Only the alternative top mode uses an angle-based step: CalcAngleIncrement sets how
            // far the ends of the top and bottom rows may swing, at most 5 degrees over a third of
            // the gap length.
            if (topAdjType == eRowAdj.ADJ_ALTERNATIVE)
            {
                angle_increment = CalcAngleIncrement(MaxAngle, ref angle_values);
                MaxXMovement = angle_increment * (angle_values / 2);
            }

            // Use a matrix of normalised values to adjust lanes in a straight line ...
            CFloatMatrix pNormalisations = new CFloatMatrix(NoOfLanes, 1);
            // Normalisations are computed from handle 0, and only when some mode has to place
            // interior gaps between two ends.
            if ((topAdjType == eRowAdj.ADJ_TOGETHER) || (topAdjType == eRowAdj.ADJ_ALTERNATIVE) || (midAdjType == eRowAdj.ADJ_TOGETHER) || (btmAdjType == eRowAdj.ADJ_TOGETHER))
            {
                NormaliseLanePositions(pNormalisations, NoOfLanes, 1);
            }

            // Fit the top row of lanes to the curves in the top spread ...
            switch (topAdjType)
            {
                case eRowAdj.ADJ_INDIVID:
                    FitRowToCurvesInd(pCurves, pPositions, pAdjusted, NoOfLanes, 0, y_increment, rows_in_range, MaxMovement);
                    break;

                case eRowAdj.ADJ_TOGETHER:
                    FitRowToCurvesTog(pCurves, pPositions, pNormalisations, NoOfLanes, 0, y_increment, rows_in_range, MaxMovement);
                    break;

                case eRowAdj.ADJ_ALTERNATIVE:
                    // First try to be inclined vertically, for the next bit ...
                    FitTopAndBtmRows(pCurves, pPositions, pNormalisations, NoOfLanes, angle_increment, angle_values, MaxXMovement);
                    break;
            }

            // Fit the middle row of lanes to the curves in the middle spread ...
            switch (midAdjType)
            {
                case eRowAdj.ADJ_INDIVID:
                    FitRowToCurvesInd(pCurves, pPositions, pAdjusted, NoOfLanes, 1, y_increment, rows_in_range, MaxMovement);
                    break;

                case eRowAdj.ADJ_TOGETHER:
                    FitRowToCurvesTog(pCurves, pPositions, pNormalisations, NoOfLanes, 1, y_increment, rows_in_range, MaxMovement);
                    break;
            }

            // Fit the bottom row of lanes to vertical edges in the bottom row (Sobel) ...
            CFloatMatrix pNewEdgePositions = null;
            IntegerMatrix pEdgeAdjusted = null;
            // In the alternative top mode FitTopAndBtmRows has already set row 2, so the bottom
            // row is not fitted again.
            if (topAdjType != eRowAdj.ADJ_ALTERNATIVE)
            {
                switch (btmAdjType)
                {
                    case eRowAdj.ADJ_INDIVID:
                        FitRowToCurvesInd(pCurves, pPositions, pAdjusted, NoOfLanes, 2, y_increment, rows_in_range, MaxMovement);
                        break;

                    case eRowAdj.ADJ_TOGETHER:
                        FitRowToCurvesTog(pCurves, pPositions, pNormalisations, NoOfLanes, 2, y_increment, rows_in_range, MaxMovement);
                        break;

                    case eRowAdj.ADJ_ALTERNATIVE:
                        CRect AOI = pCurves.GetAOI();
                        // The bottom strip's height is the AOI height divided by the spread count,
                        // rounded; for example 300 rows and 3 spreads give 100, so the AOI is cut
                        // to its last 100 rows before edge detection.
                        int btmRowHeight = (int)((AOI.Height() / (float)NoOfSpreads) + 0.5);

                        // Set the AOI to only contain the bottom row
                        AOI.top = AOI.bottom - btmRowHeight;

                        // Calculate the vertical edge image...
                        CSobelEdge sobelEdge = new CSobelEdge();
                        sobelEdge.DetectEdges(pCurves.GetTiff(), AOI, CSobelEdge.eEdgeType.SOBEL_VERTICAL);

                        // Use the image to create a CEdgeTransitionTransform
                        pEdgeCurves.SetInputs(pCurves.GetTiff(), AOI, sobelEdge.GetEdgeData());
                        pEdgeCurves.CalcCurves();

                        // Create storage for the output of the Edge Transforms ...
                        pNewEdgePositions = new CFloatMatrix(NoOfLanes, pEdgeCurves.GetNoOfCurves());
                        pEdgeAdjusted = new IntegerMatrix(NoOfLanes, pEdgeCurves.GetNoOfCurves());

                        // Fit the bottom row of lanes to the curves in the bottom spread ...
                        FitRowToVerticalEdges(pEdgeCurves, pPositions, pNewEdgePositions, pEdgeAdjusted, NoOfLanes, 2, (int)(MaxMovement * 1.5));

                        break;
                }
            }

            // Calc fit positions along height of lanes ...
            CLaneGap pLaneGap = m_LaneGaps.GetHead();
            int GapLength = pLaneGap.GetLength();

            // delta is the height of one spread band along the gap, and the sample heights are
            // band centres starting at TopPos + delta/2. Example: length 300, three spreads and
            // TopPos 50 give 100, 200 and 300.
            double delta = GapLength / (double)NoOfSpreads;

            int TopPos = pLaneGap.GetPosition(0).y;
            double sum = delta / 2 + TopPos;

            int NoOfNewPoints;
            double[] pFits;

            if (pNewEdgePositions != null)
            {
                // With edge results, the last spread band is replaced by the edge curves, which
                // split that band into NoOfEdges sub-bands. Continuing the example with four
                // edges, the heights are 100 and 200, then 262.5, 287.5, 312.5 and 337.5.
                int NoOfEdges = pEdgeCurves.GetNoOfCurves();
                NoOfNewPoints = NoOfSpreads - 1 + NoOfEdges;
                pFits = new double[NoOfNewPoints];

                // Calc desired cross-over point between spreads & vertical edges ...
                // "-1" ensures point always falls in vertical edges
                for (i = 0; i < (NoOfSpreads - 1); i++)
                {
                    pFits[i] = sum;
                    sum += delta;
                }

                double delta2 = delta / NoOfEdges;

                sum -= delta / 2;
                sum += delta2 / 2;

                for (i = NoOfSpreads - 1; i < NoOfNewPoints; i++)
                {
                    pFits[i] = sum;
                    sum += delta2;
                }

            }
            else
            {
                NoOfNewPoints = NoOfSpreads;

                pFits = new double[NoOfNewPoints];
                for (i = 0; i < NoOfNewPoints; i++)
                {
                    pFits[i] = sum;
                    sum += delta;
                }
            }

            // Column 0 is the top end at TopPos, columns 1 to NoOfNewPoints follow pFits, and the
            // last column is the bottom end at TopPos + GapLength.
            CFloatMatrix pNewPositions = new CFloatMatrix(NoOfLanes, NoOfNewPoints + 2);

            for (i = 0; i < NoOfLanes; i++)
            {
                CVCurveFit pCurve = new CVCurveFit();

                // Samples are (height, x) pairs, and only entries whose adjusted flag is nonzero
                // are added. Spread entries cover the first NoOfSpreads - 1 heights and edge
                // entries fill the rest.
                if (pNewEdgePositions != null)
                {
                    for (j = 0; j < NoOfSpreads - 1; j++)
                    {
                        if (pAdjusted[i, j] != 0)
                        {
                            pCurve.AddSamplePair(pFits[j], pPositions[i, j]);
                        }
                    }
                    for (j = NoOfSpreads - 1; j < NoOfNewPoints; j++)
                    {
                        if (pEdgeAdjusted[i, j - (NoOfSpreads - 1)] != 0)
                        {
                            pCurve.AddSamplePair(pFits[j], pNewEdgePositions[i, j - (NoOfSpreads - 1)]);
                        }
                    }
                }
                else
                {
                    for (j = 0; j < NoOfNewPoints; j++)
                    {
                        if (pAdjusted[i, j] != 0)
                        {
                            pCurve.AddSamplePair(pFits[j], pPositions[i, j]);
                        }
                    }
                }

                // FitCurveToGap chooses the fit dimension from the sample count and stores it on
                // the gap, where GetFitType later reads it.
                FitCurveToGap(pCurve, TopPos, GapLength, i, LaneType);

                if (pCurve.IsFitValid())
                {
                    // If there are enough points fit a line to the pixel positions ...

                    double ctr;
                    for (j = 0; j < NoOfNewPoints; j++)
                    {
                        pCurve.GetOutputPrediction(pFits[j], out ctr, false);
                        pNewPositions[i, j + 1] = (float)ctr;   // Keep at centre here ...
                    }

                    pCurve.GetOutputPrediction(TopPos, out ctr, false);
                    pNewPositions[i, 0] = (float)ctr;

                    pCurve.GetOutputPrediction(TopPos + GapLength, out ctr, false);
                    pNewPositions[i, NoOfNewPoints + 1] = (float)ctr;
                }
                else
                {
                    // Stick with previous estimates of gap position ...
                    if (pNewEdgePositions != null)
                    {
                        // Without a valid fit the raw estimates are copied, and the two ends
                        // repeat the first and last estimates.
                        for (j = 0; j < NoOfSpreads - 1; j++)
                        {
                            pNewPositions[i, j + 1] = pPositions[i, j];
                        }
                        for (j = NoOfSpreads - 1; j < NoOfNewPoints; j++)
                        {
                            pNewPositions[i, j + 1] = pNewEdgePositions[i, j - (NoOfSpreads - 1)];
                        }
                        pNewPositions[i, 0] = pPositions[i, 0];
                        pNewPositions[i, NoOfNewPoints + 1] = pNewEdgePositions[i, NoOfNewPoints - NoOfSpreads];
                    }
                    else
                    {
                        for (j = 0; j < NoOfNewPoints; j++)
                        {
                            pNewPositions[i, j + 1] = pPositions[i, j];
                        }
                        pNewPositions[i, 0] = pPositions[i, 0];
                        pNewPositions[i, NoOfNewPoints + 1] = pPositions[i, NoOfNewPoints - 1];
                    }
                }
            }

            // Actually move the handles to the new positions ...
            i = 0;
            // Handles 0 and 1 move to the top and bottom ends, then one handle is added per sample
            // height. Each x is rounded half up for non-negative values, and CalculatePoints is
            // called after each gap's handles change.
            POSITION<CLaneGap> pos = m_LaneGaps.GetHeadPosition();
            while ((pos != null) && (i < NoOfLanes))
            {
                CLaneGap pGap = m_LaneGaps.GetNext(ref pos);

                pGap.MoveHandle(0, CPoint.pt((int)(pNewPositions[i, 0] + 0.5), TopPos));
                pGap.MoveHandle(1, CPoint.pt((int)(pNewPositions[i, NoOfNewPoints + 1] + 0.5), TopPos + GapLength));

                for (int jj = 1; jj < (NoOfNewPoints + 1); jj++)
                {
                    pGap.AddHandle(CPoint.pt((int)(pNewPositions[i, jj] + 0.5), (int)(pFits[jj - 1] + 0.5)));
                }

                pGap.CalculatePoints();
                i++;
            }
        } // End of FitGapsToSpreadCurves()


        public void InitialiseMatrix(CFloatMatrix pMatrix, int MatrixWidth, int MatrixHeight)
        {
            // Fills each column with its gap's x at GetPosition(0), one column per gap in list
            // order. It stops at MatrixWidth or the end of the list, whichever comes first.
            int col = 0;
            POSITION<CLaneGap> pos = m_LaneGaps.GetHeadPosition();
            while ((pos != null) && (col < MatrixWidth))
            {
                CLaneGap pGap = m_LaneGaps.GetNext(ref pos);
                int val = pGap.GetPosition(0).x;

                for (int jj = 0; jj < MatrixHeight; jj++)
                {
                    pMatrix[col, jj] = val;
                }
                col++;
            }
        }

        /// <summary>
        /// Turns a fraction of the typical spacing into a step size for a search of steps positions
        /// centred on the current x. When the allowed movement is below half the step count, the
        /// step is 1 and steps shrinks to 2 × round(movement) + 1; otherwise steps is kept and the
        /// step is round(movement / half). The caller multiplies the step by half the steps to get
        /// its movement limit. The spacing is derived first if it is zero.
        /// </summary>
        public int CalcHorzIncrement(double ratio, ref int steps)
        {
            if (m_Spacing == 0)
            {
                SetSpacing();
            }

            double MaxMovement = m_Spacing * ratio;

            int halfSpace = steps / 2;

            int increment;
            if (MaxMovement < halfSpace)
            {
                increment = 1;
                halfSpace = (int)(MaxMovement + 0.5);
                steps = (halfSpace * 2) + 1;
            }
            else
            {
                increment = (int)((MaxMovement / halfSpace) + 0.5);
            }

            return (increment);
        }

        // FOR THE HANDLES ON THE ENDS ...
        public int CalcAngleIncrement(double MaxAngle, ref int steps)
        {
            // Same scheme as CalcHorzIncrement, with the movement taken as a third of the head
            // gap's length times the tangent of MaxAngle. Example: length 300 and 5 degrees give
            // about 8.75; with 11 steps half is 5, so the step is 2 and the caller's limit is 10.
            // A length of 150 gives about 4.37, so the step is 1 and steps becomes 9.
            double MaxMovement = (m_LaneGaps.GetHead().GetLength() / 3.0) * Math.Tan(MaxAngle * PI_OVER_180);

            int halfSpace = steps / 2;

            int increment;
            if (MaxMovement < halfSpace)
            {
                increment = 1;
                halfSpace = (int)(MaxMovement + 0.5);
                steps = (halfSpace * 2) + 1;
            }
            else
            {
                increment = (int)((MaxMovement / halfSpace) + 0.5);
            }

            return (increment);
        }

        /// <summary>
        /// For each gap, first checks the transform's local quality at its current x. Above 15, it
        /// tries NoOfSteps positions from x - MaxMovement upward in steps of increment and keeps
        /// the one with the highest value, or on a tie within 0.00001 the one nearer the current x.
        /// Fitted entries get flag 1. Gaps that fail the quality check keep their x and get flag 0,
        /// so the later curve fit leaves them out. Example: MaxMovement 7, step 1 and 15 steps try
        /// x - 7 to x + 7.
        /// </summary>
        public void FitRowToCurvesInd(CSpreadTransform pCurves, CFloatMatrix pPositions, IntegerMatrix pAdjusted, int NoOfGaps, int RowIndex, int increment, int NoOfSteps, int MaxMovement)
        {
            double val;
            double maxVal;
            float maxPos;
            float fit;
            int i;

            for (i = 0; i < NoOfGaps; i++)
            {
                maxVal = 0;
                maxPos = 0;

                float currPos = pPositions[i, RowIndex];

                fit = currPos - MaxMovement;
                float local_quality = 0;
                pCurves.GetLocalQuality(RowIndex, (int)(((float)currPos) + 0.5), out local_quality);
                if (local_quality > 15)
                {
                    for (int j = 0; j < NoOfSteps; j++)
                    {
                        pCurves.GetValue(RowIndex, (int)(((float)fit) + 0.5), out val);

                        if (val > maxVal)
                        {
                            maxVal = val;
                            maxPos = fit;
                        }
                        else if (Math.Abs(val - maxVal) < 0.00001d)
                        {
                            double cptBestDist = Math.Abs(fit - currPos);
                            double cptMaxDist = Math.Abs(maxPos - currPos);

                            if (cptBestDist < cptMaxDist)
                            {
                                maxVal = val;
                                maxPos = fit;
                            }
                        }

                        fit += increment;
                    }

                    pPositions[i, RowIndex] = maxPos;
                    pAdjusted[i, RowIndex] = 1;
                }
                else
                {
                    pAdjusted[i, RowIndex] = 0;
                }
            }

        }

        /// <summary>
        /// Moves the row as a whole: the two end gaps search independently, and each interior gap
        /// follows at its normalised place between them.
        /// </summary>
        public void FitRowToCurvesTog(CSpreadTransform pCurves, CFloatMatrix pPositions, CFloatMatrix pNormalisations, int NoOfGaps, int RowIndex, int increment, int NoOfSteps, int MaxMovement)
        {
            double maxVal;
            float maxLeft;
            float maxRght;

            double[] pPreCalcs;

            // Values are cached for every gap at each whole offset from -MaxMovement to
            // +MaxMovement, at index gap × rowspan + offset + MaxMovement; MaxMovement 7 gives 15
            // entries per gap.
            int rowspan = MaxMovement * 2 + 1;
            int ArraySize = rowspan * NoOfGaps;
            pPreCalcs = new double[ArraySize];

            int i;
            int index = 0;

            for (int gap = 0; gap < NoOfGaps; gap++)
            {
                float fit1 = pPositions[gap, RowIndex] - MaxMovement;

                for (i = 0, index = gap * rowspan; i < rowspan; ++i, ++index)
                {
                    pCurves.GetValue(RowIndex, (int)(((float)fit1) + 0.5), out pPreCalcs[index]);
                    fit1++;
                }
            }

            maxVal = 0;
            maxLeft = 0;
            maxRght = 0;

            // start is where the last gap's cached values begin, so each total below starts from
            // the first gap at offset i and the last gap at offset j.
            int start = ArraySize - rowspan;
            // i is the first gap's offset and j the last gap's, both stepping by increment, and
            // each interior gap's offset is interpolated with its normalisation and rounded.
            // Example: rowspan 15, i 2, j 10 and normalisation 0.5 give k 6, an offset of -1 from
            // that gap's own x. The pair with the largest total over all gaps wins.
            for (i = 0; i < rowspan; i += increment)
            {
                for (int j = 0; j < rowspan; j += increment)
                {
                    double sum = pPreCalcs[i] + pPreCalcs[j + start];
                    int pos = 1;
                    int jj = rowspan;
                    while (pos < NoOfGaps - 1)
                    {
                        int k = (int)((j - i) * pNormalisations[pos, 0] + i + 0.5);
                        k += jj;
                        sum += pPreCalcs[k];
                        ++pos;
                        jj += rowspan;
                    }

                    if (sum > maxVal)
                    {
                        maxVal = sum;
                        maxLeft = pPositions[0, RowIndex] + i - MaxMovement;
                        maxRght = pPositions[NoOfGaps - 1, RowIndex] + j - MaxMovement;
                    }

                }
            }

            // Interior gaps are placed at their normalised fraction between the new end positions,
            // which replaces their individual estimates.
            pPositions[0, RowIndex] = maxLeft;
            pPositions[NoOfGaps - 1, RowIndex] = maxRght;

            for (int k = 1; k < (NoOfGaps - 1); k++)
            {
                pPositions[k, RowIndex] = (maxRght - maxLeft) * pNormalisations[k, 0] + maxLeft;
            }
        }

        /// <summary>
        /// Searches the top row (row 0) and bottom row (row 2) together as lines that tilt about
        /// each end gap's original x. Each hzStep moves the top-left end right by increment and the
        /// bottom-left end left by the same amount, and vtStep does the same at the right end. Each
        /// of the NoOfSteps × NoOfSteps combinations is scored by summing transform values at both
        /// ends and at interpolated interior positions of both rows, with every lookup passing
        /// index 0.
        /// </summary>
        public void FitTopAndBtmRows(CSpreadTransform pCurves, CFloatMatrix pPositions, CFloatMatrix pNormalisations, int NoOfGaps, int increment, int NoOfSteps, int MaxMovement)
        {
            float orgLeft = pPositions[0, 0];
            float orgRght = pPositions[NoOfGaps - 1, 0];

            double maxVal = 0;
            int bestHzStep = 0;
            int bestVtStep = 0;

            // The search starts MaxMovement either side of the original. Since the caller sets
            // MaxMovement to increment × (NoOfSteps / 2), step h puts the top end at the original
            // plus (h - NoOfSteps/2) × increment.
            pPositions[0, 0] = orgLeft - MaxMovement;
            pPositions[0, 2] = orgLeft + MaxMovement;

            for (int hzStep = 0; hzStep < NoOfSteps; hzStep++)
            {
                pPositions[NoOfGaps - 1, 0] = orgRght - MaxMovement;
                pPositions[NoOfGaps - 1, 2] = orgRght + MaxMovement;
                for (int vtStep = 0; vtStep < NoOfSteps; vtStep++)
                {
                    float left = pPositions[0, 0];
                    float rght = pPositions[NoOfGaps - 1, 0];
                    double val;
                    double runVal = 0;

                    pCurves.GetValue(0, (int)(((float)left) + 0.5), out val);
                    runVal += val;
                    pCurves.GetValue(0, (int)(((float)rght) + 0.5), out val);
                    runVal += val;

                    for (int kk = 1; kk < (NoOfGaps - 1); kk++)
                    {
                        // Interior entries of row 0 serve as scratch during the search and are
                        // rebuilt after it.
                        pPositions[kk, 0] = (rght - left) * pNormalisations[kk, 0] + left;
                        pCurves.GetValue(0, (int)(pPositions[kk, 0] + 0.5), out val);
                        runVal += val;
                    }


                    float fit1 = pPositions[0, 2];
                    float fit2 = pPositions[NoOfGaps - 1, 2];
                    pCurves.GetValue(0, (int)(((float)fit1) + 0.5), out val);
                    runVal += val;
                    pCurves.GetValue(0, (int)(((float)fit2) + 0.5), out val);
                    runVal += val;

                    for (int kk = 1; kk < (NoOfGaps - 1); kk++)
                    {
                        pPositions[kk, 0] = (fit2 - fit1) * pNormalisations[kk, 0] + fit1;
                        pCurves.GetValue(0, (int)(pPositions[kk, 0] + 0.5), out val);
                        runVal += val;
                    }

                    if (runVal > maxVal)
                    {
                        maxVal = runVal;
                        bestHzStep = hzStep;
                        bestVtStep = vtStep;
                    }

                    pPositions[NoOfGaps - 1, 0] += increment;
                    pPositions[NoOfGaps - 1, 2] -= increment;
                }

                pPositions[0, 0] += increment;
                pPositions[0, 2] -= increment;
            }

            // Set the ends of the rows to the best steps found ...
            int n2 = NoOfSteps / 2;
            // Example: 11 steps give n2 5; with increment 2 and best hzStep 7, left_step is 4, so
            // the top-left end goes to the original + 4 and the bottom-left end to the original -
            // 4.
            int left_step = (bestHzStep - n2) * increment;
            int rght_step = (bestVtStep - n2) * increment;

            pPositions[0, 0] = orgLeft + left_step;
            pPositions[0, 2] = orgLeft - left_step;

            pPositions[NoOfGaps - 1, 0] = orgRght + rght_step;
            pPositions[NoOfGaps - 1, 2] = orgRght - rght_step;

            // Finally sort out the middle ...
            for (int kk = 1; kk < (NoOfGaps - 1); kk++)
            {
                // Interior gaps in both rows are placed at their normalised fraction between the
                // chosen ends; row 1 is not touched here.
                pPositions[kk, 0] = (pPositions[NoOfGaps - 1, 0] - pPositions[0, 0]) * pNormalisations[kk, 0] + pPositions[0, 0];
            }

            for (int kk = 1; kk < (NoOfGaps - 1); kk++)
            {
                pPositions[kk, 2] = (pPositions[NoOfGaps - 1, 2] - pPositions[0, 2]) * pNormalisations[kk, 0] + pPositions[0, 2];
            }
        }

        /// <summary>
        /// Returns the index i of the neighbouring centre pair (i, i + 1) whose x distance at
        /// handle row is closest to the typical spacing. Among pairs within a tenth of the spacing
        /// it prefers the one nearest the middle, and the closest pair is always a candidate.
        /// Returns -1 with fewer than two centres and 0 with exactly two. Unlike GetBestSpace, no
        /// GetValue score is used.
        /// </summary>
        public int GetBestCtrs(int row)
        {
            int nLaneCtrs = 0;
            int nOktoCtrs = 0;
            int nSpacings = m_LaneCtrs.GetCount() - 1;
            if (nSpacings < 1)
            {
                return -1;
            }
            else
            {
                if (nSpacings == 1)
                {
                    return 0;
                }
                else
                {
                    int x;
                    int demand = 0;

                    int[] pValues;

                    nLaneCtrs = nSpacings;
                    pValues = new int[nLaneCtrs];

                    POSITION<CLaneCtr> pos = m_LaneCtrs.GetHeadPosition();
                    if (pos != null)
                    {
                        demand = m_LaneCtrs.GetNext(ref pos).GetHandlePos(row).x;

                        int ii = 0;
                        while (pos != null)
                        {
                            CLaneCtr pCtr = m_LaneCtrs.GetNext(ref pos);

                            var hp = pCtr.GetHandlePos(row);

                            x = hp.x;
                            int del = x - demand;
                            // pValues[ii] is how far the distance from centre ii to centre ii + 1
                            // falls from the typical spacing.
                            pValues[ii] = Math.Abs(del - m_Spacing);
                            demand = x;
                            ii++;
                        }
                    }

                    // Create the order array...
                    int[] pOrder = new int[nLaneCtrs];

                    for (int ii = 0; ii < nLaneCtrs; ii++)
                        pOrder[ii] = ii;

                    // Sort them ...
                    SORT.SortArrayAscending(pValues, pOrder, 0, nLaneCtrs - 1);

                    // Create slack ...
                    int slack = m_Spacing / 10;
                    nOktoCtrs = nLaneCtrs;
                    for (int ii = 1; ii < nLaneCtrs; ii++)
                    {
                        if (pValues[ii] > slack)
                        {
                            nOktoCtrs = ii;
                            break;
                        }
                    }

                    float limit;
                    float nMid = ((float)(nLaneCtrs - 1)) / 2;
                    limit = nLaneCtrs;
                    int ans = 0;
                    for (int ii = 0; ii < nOktoCtrs; ii++)
                    {
                        // Example: four spacings give nMid 1.5, so indices 1 and 2 tie at 0.5, and
                        // the strict comparison keeps the one sorted earlier, whose distance is
                        // nearer the spacing.
                        float newVal = (float)Math.Abs(pOrder[ii] - nMid);
                        if (newVal < limit)
                        {
                            limit = newVal;
                            ans = pOrder[ii];
                        }
                    }
                    return ans;
                }
            }
        }

        /// <summary>
        /// Clamps to the range 0 to 95% of the typical spacing, truncated: with spacing 40, a
        /// request of 50 gives 38. With the spacing still zero, the width comes out 0 whatever is
        /// requested.
        /// </summary>
        public void SetGapWidth(int new_width)
        {
            m_GapWidth = (int)Math.Min(new_width, m_Spacing * 0.95);
            m_GapWidth = Math.Max(m_GapWidth, 0);
        }

        /// <summary>
        /// Returns 0 when no spacing has been derived and bCalc is false. With bCalc it is derived
        /// first, which still gives 0 when there are fewer than two gaps.
        /// </summary>
        public int GetTypicalSpacing(bool bCalc = false)
        {
            if ((m_Spacing == 0) & bCalc)
            {
                SetSpacing();
            }

            return (m_Spacing);
        }

        /// <summary>
        /// Finds an x for each gap and each edge curve from peaks of the edge transform near the
        /// gap's estimate in row RowIndex of pOriginalPositions, and every entry starts at that
        /// estimate with flag 1. A first pass looks for gaps bracketed by exactly two peaks and
        /// classifies those peaks as left of gap, right of gap and gap centre. If any such pair was
        /// found, the remaining peaks are classified against the typical spacing. A second pass
        /// then picks each entry from the peaks near the previous curve's result.
        /// </summary>
        public void FitRowToVerticalEdges(CEdgeTransitionTransform pCurves, CFloatMatrix pOriginalPositions, CFloatMatrix pNewPositions, IntegerMatrix pAdjusted, int NoOfGaps, int RowIndex, int MaxMovement)
        {
            int NoOfCurves = pCurves.GetNoOfCurves();
            int fit;

            // First set all the New Positions to the original estimate
            for (int gap = 0; gap < NoOfGaps; gap++)
            {
                float pos = pOriginalPositions[gap, RowIndex];
                for (int curve = 0; curve < NoOfCurves; curve++)
                {
                    pNewPositions[gap, curve] = pos;
                    pAdjusted[gap, curve] = 1;
                }
            }

            // Find all the peaks in the vertical image ...
            pCurves.DetectPeaks(7, 150, 10, false);

            // Classify the best of the gappy peaks ... (Those Using Gaps)...
            var tmp_P = new CArray<int>();
            bool bUsets_gaps = false;
            for (int gap = 0; gap < NoOfGaps; gap++)
            {
                // fit starts at the gap's estimate but is reset to each two-peak midpoint, so
                // later curves for the same gap search around the last midpoint found.
                fit = (int)(pNewPositions[gap, 0] + 0.5);
                for (int curve = 0; curve < NoOfCurves; curve++)
                {
                    int LowerBd = fit - MaxMovement;
                    int UpperBd = fit + MaxMovement;
                    for (int ii = LowerBd; ii <= UpperBd; ii++)
                    {
                        if (pCurves.IsPeakAt(ii, curve))
                        {
                            tmp_P.Add(ii);
                        }
                    }

                    if (tmp_P.GetSize() == 2)
                    {
                        pCurves.ClassifyPeak(curve, tmp_P[0], CEdgeTransitionTransform.ePkClass.PK_LEFTOFGAP);
                        pCurves.ClassifyPeak(curve, tmp_P[1], CEdgeTransitionTransform.ePkClass.PK_RGHTOFGAP);
                        fit = (tmp_P[0] + tmp_P[1]) / 2;
                        pCurves.ClassifyPeak(curve, fit, CEdgeTransitionTransform.ePkClass.PK_GAPCENTRE);
                        bUsets_gaps = true;
                    }
                    tmp_P.RemoveAll();
                }
            }

            // Classify the rest of the peaks outside the gaps ...
            if (bUsets_gaps)
            {
                // First period must be set ...
                if (m_Spacing == 0)
                {
                    SetSpacing();
                }

                for (int curve = 0; curve < NoOfCurves; curve++)
                {
                    pCurves.ClassifyAllPeaks(curve, m_Spacing);
                }
            }

            // Find all the peaks in all the curves ...
            for (int gap = 0; gap < NoOfGaps; gap++)
            {
                for (int curve = 0; curve < NoOfCurves; curve++)
                {
                    // The window for curve c is centred on the result for curve c - 1, and curve 0
                    // uses its own start, so the estimate follows the edge from curve to curve.
                    // Once classification has run, only peaks classed above PK_UNKNOWN count.
                    int LowerBd = (int)(pNewPositions[gap, Math.Max(0, curve - 1)] + 0.5) - MaxMovement;
                    int UpperBd = (int)(pNewPositions[gap, Math.Max(0, curve - 1)] + 0.5) + MaxMovement;
                    for (int ii = LowerBd; ii <= UpperBd; ii++)
                    {
                        if (pCurves.IsPeakAt(ii, curve))
                        {
                            if ((bUsets_gaps == false) || (pCurves.GetPeakClass(curve, ii) > CEdgeTransitionTransform.ePkClass.PK_UNKNOWN))
                            {
                                tmp_P.Add(ii);
                            }
                        }
                    }
                    // Logic
                    float offset;
                    // A lone peak classed as one side of a gap is shifted two thirds of the gap
                    // width towards the gap: with width 12, a peak at 200 classed left of gap
                    // gives 208. Two peaks give their midpoint. With none, the entry keeps its
                    // start and is flagged 0, so the curve fit skips it. With more, the peak with
                    // the largest transform value is used, shifted by its class.
                    offset = m_GapWidth * 2f / 3f;
                    int NoOfPeaks = tmp_P.GetSize();
                    switch (NoOfPeaks)
                    {
                        case 0:
                            pAdjusted[gap, curve] = 0;
                            break;
                        case 1:
                            CEdgeTransitionTransform.ePkClass pPkClass = pCurves.GetPeakClass(curve, tmp_P[0]);
                            switch (pPkClass)
                            {
                                case CEdgeTransitionTransform.ePkClass.PK_LEFTOFGAP:
                                    pNewPositions[gap, curve] = tmp_P[0] + offset;
                                    break;
                                case CEdgeTransitionTransform.ePkClass.PK_RGHTOFGAP:
                                    pNewPositions[gap, curve] = tmp_P[0] - offset;
                                    break;
                                default:
                                    pNewPositions[gap, curve] = tmp_P[0];
                                    break;
                            }
                            break;
                        case 2:
                            pNewPositions[gap, curve] = (tmp_P[0] + tmp_P[1]) / 2f;
                            break;
                        default:
                            double MostReliable = 0;
                            int MostPromising = 0;
                            for (int ii = 0; ii < NoOfPeaks; ii++)
                            {
                                double val;
                                pCurves.GetValue(curve, tmp_P[ii], out val);
                                if (val > MostReliable)
                                {
                                    MostReliable = val;
                                    MostPromising = ii;
                                }
                            }
                            pPkClass = pCurves.GetPeakClass(curve, tmp_P[MostPromising]);
                            switch (pPkClass)
                            {
                                case CEdgeTransitionTransform.ePkClass.PK_LEFTOFGAP:
                                    pNewPositions[gap, curve] = tmp_P[MostPromising] + offset;
                                    break;
                                case CEdgeTransitionTransform.ePkClass.PK_RGHTOFGAP:
                                    pNewPositions[gap, curve] = tmp_P[MostPromising] - offset;
                                    break;
                                default:
                                    pNewPositions[gap, curve] = tmp_P[MostPromising];
                                    break;
                            }
                            break;
                    }

                    tmp_P.RemoveAll();
                }
            }
        }

        /// <summary>
        /// An empty list gives an empty rectangle. Otherwise top is the head gap's first handle y
        /// and bottom is the tail gap's last handle y. Left and right are the head and tail gaps' x
        /// from GetPosition at half the top-to-bottom distance.
        /// </summary>
        public CRect GetBoundingRect()
        {
            CRect BoundRect;
            BoundRect = new CRect();
            BoundRect.SetRectEmpty();

            if (!m_LaneGaps.IsEmpty())
            {
                CLaneGap pLeftGap = m_LaneGaps.GetHead();
                CLaneGap pRghtGap = m_LaneGaps.GetTail();
                BoundRect.top = pLeftGap.GetHandlePos(0).y;
                BoundRect.bottom = pRghtGap.GetHandlePos(pRghtGap.GetHandleCount() - 1).y;
                BoundRect.left = pLeftGap.GetPosition((BoundRect.bottom - BoundRect.top) / 2).x;
                BoundRect.right = pRghtGap.GetPosition((BoundRect.bottom - BoundRect.top) / 2).x;
            }
            return (BoundRect);
        }

        /// <summary>
        /// Returns 0 for an index outside m_LaneCtrs. Otherwise yPosition is turned into an offset
        /// from the y of the centre's first point before GetPosition is called.
        /// </summary>
        public int GetLaneXPosition(int LaneIndex, int yPosition)
        {
            if ((LaneIndex < 0) || (LaneIndex >= m_LaneCtrs.GetCount()))
            {
                return (0);
            }

            POSITION<CLaneCtr> pos = m_LaneCtrs.FindIndex(LaneIndex);
            if (pos != null)
            {
                CLaneCtr pLaneCtr = m_LaneCtrs.GetAt(pos);
                int yBase = pLaneCtr.GetPosition(0).y;
                int relpos = yPosition - yBase;
                return (pLaneCtr.GetPosition(relpos).x);
            }
            else
            {
                return (0);
            }
        }

        /// <summary>
        /// Chooses the dimension passed to FitN from the number of sample pairs. None uses 22. A
        /// single pair has its second value repeated at the gap's top and bottom heights, so three
        /// pairs exist, and 3 is used. Two pairs use 3. With more, a normal lane type compares
        /// trial fits. The chosen fit is run last and, when GapIndex is in range, stored on that
        /// gap through SetCurveFit.
        /// </summary>
        public void FitCurveToGap(CVCurveFit curve, int TopHeight, int GapLength, int GapIndex, eAutoLaneType LaneType)
        {
            int dim;
            switch (curve.GetPairCount())
            {
                case 0:
                    dim = 22;
                    break;
                case 1:
                    curve.GetPairValue(0, out double val2, out double val1);
                    curve.AddSamplePair(TopHeight, val1);
                    curve.AddSamplePair(TopHeight + GapLength, val1);
                    dim = 3;
                    break;
                case 2:
                    dim = 3;
                    break;
                default:
                    if (LaneType == eAutoLaneType.LT_NORMAL)
                    {
                        curve.FitN(3, out double maxCubicDev);
                        curve.FitN(2, out double maxLinearDev);
                        // Example: deviations of 2.0 for FitN(3) and 1.2 for FitN(2) choose 2; a
                        // FitN(3) deviation of 1.5 or less keeps 3 whatever FitN(2) gives.
                        if ((maxCubicDev > 1.5) && (maxLinearDev < maxCubicDev))
                        {
                            dim = 2;
                        }
                        else
                        {
                            dim = 3;
                        }
                    }
                    else
                    {
                        dim = 3;
                    }
                    break;
            }
            double maxDev;
            curve.FitN(dim, out maxDev);

            if ((GapIndex >= 0) && (GapIndex < m_LaneGaps.GetCount()))
            {
                POSITION<CLaneGap> pos = m_LaneGaps.FindIndex(GapIndex);
                if (pos != null)
                {
                    CLaneGap pGap = m_LaneGaps.GetAt(pos);
                    pGap.SetCurveFit((ushort)dim);
                }
            }
        }

        /// <summary>
        /// Lane i lies between gaps i and i + 1. If both stored the same fit dimension, that value
        /// is returned; otherwise the result is 2. Lane indexes outside the centre count give 0.
        /// </summary>
        public int GetFitType(int LaneIndex)
        {
            if ((LaneIndex < 0) || (LaneIndex >= m_LaneCtrs.GetCount()))
            {
                return (0);
            }

            POSITION<CLaneGap> pos1 = m_LaneGaps.FindIndex(LaneIndex);
            POSITION<CLaneGap> pos2 = m_LaneGaps.FindIndex(LaneIndex + 1);
            if ((pos1 != null) && (pos2 != null))
            {
                CLaneGap pGap1 = m_LaneGaps.GetAt(pos1);
                CLaneGap pGap2 = m_LaneGaps.GetAt(pos2);

                ushort type1 = pGap1.GetCurveFit();
                ushort type2 = pGap2.GetCurveFit();

                if (type1 == type2)
                {
                    return (type1);
                }
                else
                {
                    return (2);
                }
            }
            else
            {
                return (0);
            }
        }

        /// <summary>
        /// Per handle row: the x of the head and tail gaps and their difference, stored as float
        /// for the normalising division.
        /// </summary>
        private struct RowStruct
        {
            public int left;
            public int rght;
            public float rght_minus_left;
        }

        /// <summary>
        /// Mode codes cast from the integer TopAdj, MidAdj and BtmAdj arguments of
        /// FitGapsToSpreadCurves.
        /// </summary>
        private enum eRowAdj
        {
            ADJ_INDIVID = 0,
            ADJ_TOGETHER,
            ADJ_ALTERNATIVE
        }

    }
}
