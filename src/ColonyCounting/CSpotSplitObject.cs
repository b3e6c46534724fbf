/*
 * Cuts a foreground blob in a byte map along watershed lines of its distance transform, then drops
 * cuts the image intensity does not support. SplitSpot calls SplitOne. SplitOne labels foreground
 * pixels (255) by distance from background in distTransform. WatershedAlg then seeds regions at
 * the deepest level and grows them level by level, marking pixels where regions meet as
 * SPLIT_PIXEL. Below scale 100, KillDuffSplits reads intensities from CTiff and CheckAxis tests
 * the line between each pair of peaks, refilling rejected cuts. Pixels still SPLIT_PIXEL end as 0.
 * The map doubles as working state, so its value codes change meaning between phases.
 */
using System;
using System.Collections.Generic;

namespace CALTADEX.ColonyCounting
{
    public class CSpotSplitObject
    {
        /// <summary>
        /// Marks a pixel accepted during a growth round, or a pixel refilled by a dropped cut. It
        /// is above SPLIT_PIXEL, so the tests for values at or below SPLIT_PIXEL in CheckAxis treat
        /// it like 255 until CheckPeakAxes turns it back to 255.
        /// </summary>
        private const byte TEMP_PIXEL = 254;
        /// <summary>
        /// Marks a candidate cut pixel between grown regions. SplitOne sets every pixel still
        /// holding this value to 0 at the end.
        /// </summary>
        private const byte SPLIT_PIXEL = 253;

        /// <summary>
        /// Accept table for region growth, indexed by the 8-bit neighbour mask built in
        /// TakeAdjacentNonSplitPels. An entry of 0 keeps the pixel out of the region for that
        /// round.
        /// </summary>
        public int[] m_lut;
        /// <summary>
        /// Bit weight of each neighbour, indexed [row+1][col+1] relative to the pixel. The centre
        /// stays 0, so each of the eight neighbours adds a distinct bit and every mask lands in
        /// 0..255. For example, taken neighbours above (64) and to the left (16) give mask 80.
        /// </summary>
        public int[][] m_mask;

        /// <summary>
        /// Scale for SplitFactor 1 to 9, read only by GetSplitScale, which never returns index 0.
        /// The 100 at index 9 makes SplitOne skip KillDuffSplits, so every watershed cut is kept.
        /// </summary>
        private static readonly double[] m_splitScaleLUT = { 0, .72, .80, .88, .92, .96, .98, .99, 1.0, 100 };
        /// <summary>
        /// Fills the two tables above. In the code shown, only TakeAdjacentNonSplitPels reads them.
        /// </summary>
        public CSpotSplitObject() 
        {
            m_lut = new int[256];
            m_lut[0] = 0;
            m_lut[1] = 1;
            m_lut[2] = 1;
            m_lut[3] = 1;
            m_lut[4] = 1;
            m_lut[5] = 0;
            m_lut[6] = 1;
            m_lut[7] = 1;
            m_lut[8] = 1;
            m_lut[9] = 1;
            m_lut[10] = 1;
            m_lut[11] = 1;
            m_lut[12] = 0;
            m_lut[13] = 0;
            m_lut[14] = 1;
            m_lut[15] = 1;
            m_lut[16] = 1;
            m_lut[17] = 0;
            m_lut[18] = 1;
            m_lut[19] = 1;
            m_lut[20] = 1;
            m_lut[21] = 0;
            m_lut[22] = 1;
            m_lut[23] = 1;
            m_lut[24] = 0;
            m_lut[25] = 0;
            m_lut[26] = 1;
            m_lut[27] = 1;
            m_lut[28] = 0;
            m_lut[29] = 0;
            m_lut[30] = 1;
            m_lut[31] = 1;
            m_lut[32] = 1;
            m_lut[33] = 0;
            m_lut[34] = 0;
            m_lut[35] = 0;
            m_lut[36] = 0;
            m_lut[37] = 0;
            m_lut[38] = 0;
            m_lut[39] = 0;
            m_lut[40] = 1;
            m_lut[41] = 1;
            m_lut[42] = 1;
            m_lut[43] = 1;
            m_lut[44] = 0;
            m_lut[45] = 0;
            m_lut[46] = 1;
            m_lut[47] = 1;
            m_lut[48] = 0;
            m_lut[49] = 0;
            m_lut[50] = 0;
            m_lut[51] = 0;
            m_lut[52] = 0;
            m_lut[53] = 0;
            m_lut[54] = 0;
            m_lut[55] = 0;
            m_lut[56] = 0;
            m_lut[57] = 0;
            m_lut[58] = 1;
            m_lut[59] = 1;
            m_lut[60] = 0;
            m_lut[61] = 0;
            m_lut[62] = 1;
            m_lut[63] = 1;
            m_lut[64] = 1;
            m_lut[65] = 0;
            m_lut[66] = 0;
            m_lut[67] = 0;
            m_lut[68] = 0;
            m_lut[69] = 0;
            m_lut[70] = 0;
            m_lut[71] = 0;
            m_lut[72] = 1;
            m_lut[73] = 1;
            m_lut[74] = 1;
            m_lut[75] = 1;
            m_lut[76] = 0;
            m_lut[77] = 0;
            m_lut[78] = 1;
            m_lut[79] = 1;
            m_lut[80] = 1;
            m_lut[81] = 0;
            m_lut[82] = 1;
            m_lut[83] = 1;
            m_lut[84] = 1;
            m_lut[85] = 0;
            m_lut[86] = 1;
            m_lut[87] = 1;
            m_lut[88] = 1;
            m_lut[89] = 1;
            m_lut[90] = 1;
            m_lut[91] = 1;
            m_lut[92] = 1;
            m_lut[93] = 1;
            m_lut[94] = 1;
            m_lut[95] = 1;
            m_lut[96] = 1;
            m_lut[97] = 0;
            m_lut[98] = 0;
            m_lut[99] = 0;
            m_lut[100] = 0;
            m_lut[101] = 0;
            m_lut[102] = 0;
            m_lut[103] = 0;
            m_lut[104] = 1;
            m_lut[105] = 1;
            m_lut[106] = 1;
            m_lut[107] = 1;
            m_lut[108] = 0;
            m_lut[109] = 0;
            m_lut[110] = 1;
            m_lut[111] = 1;
            m_lut[112] = 1;
            m_lut[113] = 0;
            m_lut[114] = 1;
            m_lut[115] = 1;
            m_lut[116] = 1;
            m_lut[117] = 0;
            m_lut[118] = 1;
            m_lut[119] = 1;
            m_lut[120] = 1;
            m_lut[121] = 1;
            m_lut[122] = 1;
            m_lut[123] = 1;
            m_lut[124] = 1;
            m_lut[125] = 1;
            m_lut[126] = 1;
            m_lut[127] = 1;
            m_lut[128] = 1;
            m_lut[129] = 0;
            m_lut[130] = 0;
            m_lut[131] = 0;
            m_lut[132] = 0;
            m_lut[133] = 0;
            m_lut[134] = 0;
            m_lut[135] = 0;
            m_lut[136] = 0;
            m_lut[137] = 0;
            m_lut[138] = 0;
            m_lut[139] = 0;
            m_lut[140] = 0;
            m_lut[141] = 0;
            m_lut[142] = 0;
            m_lut[143] = 0;
            m_lut[144] = 1;
            m_lut[145] = 0;
            m_lut[146] = 1;
            m_lut[147] = 1;
            m_lut[148] = 1;
            m_lut[149] = 0;
            m_lut[150] = 1;
            m_lut[151] = 1;
            m_lut[152] = 0;
            m_lut[153] = 0;
            m_lut[154] = 1;
            m_lut[155] = 1;
            m_lut[156] = 0;
            m_lut[157] = 0;
            m_lut[158] = 1;
            m_lut[159] = 1;
            m_lut[160] = 0;
            m_lut[161] = 0;
            m_lut[162] = 0;
            m_lut[163] = 0;
            m_lut[164] = 0;
            m_lut[165] = 0;
            m_lut[166] = 0;
            m_lut[167] = 0;
            m_lut[168] = 0;
            m_lut[169] = 0;
            m_lut[170] = 0;
            m_lut[171] = 0;
            m_lut[172] = 0;
            m_lut[173] = 0;
            m_lut[174] = 0;
            m_lut[175] = 0;
            m_lut[176] = 0;
            m_lut[177] = 0;
            m_lut[178] = 0;
            m_lut[179] = 0;
            m_lut[180] = 0;
            m_lut[181] = 0;
            m_lut[182] = 0;
            m_lut[183] = 0;
            m_lut[184] = 0;
            m_lut[185] = 0;
            m_lut[186] = 1;
            m_lut[187] = 1;
            m_lut[188] = 0;
            m_lut[189] = 0;
            m_lut[190] = 1;
            m_lut[191] = 1;
            m_lut[192] = 1;
            m_lut[193] = 0;
            m_lut[194] = 0;
            m_lut[195] = 0;
            m_lut[196] = 0;
            m_lut[197] = 0;
            m_lut[198] = 0;
            m_lut[199] = 0;
            m_lut[200] = 1;
            m_lut[201] = 1;
            m_lut[202] = 1;
            m_lut[203] = 1;
            m_lut[204] = 0;
            m_lut[205] = 0;
            m_lut[206] = 1;
            m_lut[207] = 1;
            m_lut[208] = 1;
            m_lut[209] = 0;
            m_lut[210] = 1;
            m_lut[211] = 1;
            m_lut[212] = 1;
            m_lut[213] = 0;
            m_lut[214] = 1;
            m_lut[215] = 1;
            m_lut[216] = 1;
            m_lut[217] = 1;
            m_lut[218] = 1;
            m_lut[219] = 1;
            m_lut[220] = 1;
            m_lut[221] = 1;
            m_lut[222] = 1;
            m_lut[223] = 1;
            m_lut[224] = 1;
            m_lut[225] = 0;
            m_lut[226] = 0;
            m_lut[227] = 0;
            m_lut[228] = 0;
            m_lut[229] = 0;
            m_lut[230] = 0;
            m_lut[231] = 0;
            m_lut[232] = 1;
            m_lut[233] = 1;
            m_lut[234] = 1;
            m_lut[235] = 1;
            m_lut[236] = 0;
            m_lut[237] = 0;
            m_lut[238] = 1;
            m_lut[239] = 1;
            m_lut[240] = 1;
            m_lut[241] = 0;
            m_lut[242] = 1;
            m_lut[243] = 1;
            m_lut[244] = 1;
            m_lut[245] = 0;
            m_lut[246] = 1;
            m_lut[247] = 1;
            m_lut[248] = 1;
            m_lut[249] = 1;
            m_lut[250] = 1;
            m_lut[251] = 1;
            m_lut[252] = 1;
            m_lut[253] = 1;
            m_lut[254] = 1;
            m_lut[255] = 1;

            m_mask = new int[3][];
            m_mask[0] = new int[3]; m_mask[1] = new int[3]; m_mask[2] = new int[3];
            m_mask[2][2] = 1; m_mask[2][1] = 2; m_mask[2][0] = 4;
            m_mask[1][2] = 8; m_mask[1][0] = 16;
            m_mask[0][2] = 32; m_mask[0][1] = 64; m_mask[0][0] = 128;
        }

        /// <summary>
        /// Returns true when the watershed produced at least one cut candidate. The count includes
        /// candidates that KillDuffSplits later refilled, so true does not mean any pixel was
        /// actually set to 0.
        /// </summary>
        public bool SplitSpot(CTiff pTiff, byte[] pSpotMap, CRect SpotRect, CSize SpotSize, int SplitFactor)
        {
            // A SplitFactor outside 1..9 gives 0.0. KillDuffSplits then still runs, but with a
            // zero threshold that no unsigned pixel value falls below, so every cut that reaches
            // the intensity test is dropped.
            double SplitScale = GetSplitScale(SplitFactor);
            int NofSplitPels = 0;

            // Now split using the watershed Morphology algorithm.
            if (! SplitOne(SplitScale, SpotRect, SpotSize, pSpotMap, ref NofSplitPels, pTiff))
                return false;

            return (NofSplitPels > 0);
        }

        /// <summary>
        /// Holds the working state of one split. pPelList is a bucket per distance level, with
        /// bucket i holding level i+1. pMaxList collects peaks and pSplitList collects cut
        /// candidates. All lists are cleared before returning.
        /// </summary>
        private bool SplitOne(double SplitScale, CRect SpotRect, CSize SpotSize, byte[] pSpotMap, ref int pNofSplitPels, CTiff pTiff)
        {
            int MaxSize, lev, max;
            List<PEL> pMaxList, pSplitList;
            List<PEL>[] pPelList;

            // Each distTransform pass shrinks the scanned window by one pixel per side, so levels
            // stay near half the smaller side. For example, a 7 by 7 map gives 3 buckets.
            int blah = Math.Min(SpotSize.cx, SpotSize.cy);
            MaxSize = blah / 2;
            pPelList = new List<PEL>[MaxSize];
            for (int i = 0; i < MaxSize; i++)
            {
                pPelList[i] = new List<PEL>();
            }

            pMaxList = new List<PEL>();
            pSplitList = new List<PEL>();

            // lev is the highest level labelled. At 1 or below there is a single ring and nothing
            // to split, so the map keeps its level values and the method returns true with no
            // cuts.
            lev = distTransform(pSpotMap, SpotSize, pPelList);
            if (lev > 1)
            {
                max = lev;

                // Call Watershed algorithm, pPelList contains list of pels at each
                // level, with the maximum level being in the highest list.
                // All peaks are added to pMaxList.
                if (! WatershedAlg(pMaxList, max, pSpotMap, pPelList, pSplitList, SpotSize))
                    return false;

                // Skipped at scale 100 (SplitFactor 9) or when there are no candidates, so then
                // every candidate is zeroed.
                if (SplitScale < 100.0 && pSplitList.Count > 0)
                    if (! KillDuffSplits(pMaxList, pSpotMap, SplitScale, SpotRect, SpotSize, pTiff))
                        return false;

                // Candidates refilled by KillDuffSplits no longer hold SPLIT_PIXEL and stay in the
                // spot, yet every list entry is still counted.
                foreach (PEL pel in pSplitList)
                {
                    if (pSpotMap[pel.index] == SPLIT_PIXEL)
                        pSpotMap[pel.index] = 0;

                    pNofSplitPels++;
                }
            }
            for (int i = 0; i < MaxSize; i++)
            {
                FreePelList(pPelList[i]);
            }

            FreePelList(pMaxList);
            FreePelList(pSplitList);

            return true;
        }
        /// <summary>
        /// Example: SplitFactor 3 gives 0.88, while 0 or 10 give 0.0.
        /// </summary>
        static private double GetSplitScale(int SplitFactor)
        {
            if (SplitFactor < 1 || SplitFactor > 9)
                return 0.0;

            return m_splitScaleLUT[SplitFactor];
        }

        static private bool FreePelList(List<PEL> x)
        {
            x.Clear();
            return true;
        }

        /// <summary>
        /// Returns true if any of the eight neighbours holds exactly n. Indexoff starts one row up
        /// and moves down a row per outer pass, so reads span index-numCols-1 to index+numCols+1.
        /// index must therefore lie at least one row and column inside the map.
        /// </summary>
        static bool Test8AdjPel(byte[] pSpotMap, int index, int numCols, int n)
        {
            int Indexoff, row, col;

            Indexoff = (-numCols);
            for (row = -1; row < 2; row++)
            {
                for (col = -1; col < 2; col++)
                {
                    // Make sure we don't test ourself.
                    if ((col != 0) || (row != 0))
                        if (pSpotMap[index + Indexoff + col] == (byte)n)
                            return true;
                }

                Indexoff = Indexoff + numCols;
            }

            return false;
        }

        // Max level 250
        private static int distTransform(byte[] pSpotMap, CSize SpotSize, List<PEL>[] pPelList)
        {
            // Peels the blob one ring per pass. Pass maxn gives every still-255 pixel touching a
            // pixel of value maxn the value maxn+1 and records it in bucket maxn, so the first
            // pass labels pixels beside background (0) as 1. Example: a solid 5 by 5 block inside
            // a 7 by 7 map with a zero frame gives a ring of 16 at level 1, a ring of 8 at level 2
            // and the centre at level 3, and the method returns 3.
            int y, x;
            int n, sum;
            byte m;
            int index, colInc, rowEnd, colEnd, start;
            bool change;
            byte maxn;
            PEL pPel;

            n = (SpotSize.cy);
            x = (SpotSize.cx);

            maxn = 0;
            change = false;
            rowEnd = n - 1;
            colEnd = x - 1;
            // start is one before the window's first pixel. Pass 0 begins at row 1, column 1, so
            // the outer frame is never labelled.
            start = x;

            const int hack_max_dist_transform_depth = 250;
            do
            {
                // sum + 2 is the count of columns outside the window per row (maxn+1 each side).
                // Adding it after a row leaves index one before the window's first column in the
                // next row, where the inner loop's index++ lands on it.
                sum = maxn + maxn;
                m = (byte)(maxn + 1);
                index = start;
                // change is true when a pass labelled nothing and is cleared on the first label.
                // The loop stops after an empty pass or once maxn reaches 250, which keeps levels
                // below the SPLIT_PIXEL and TEMP_PIXEL codes.
                change = true;

                for (y = maxn + 1; y < rowEnd; y++)
                {
                    for (colInc = maxn + 1; colInc < colEnd; colInc++)
                    {
                        index++;

                        // If this Pel is not yet 'calculated' for this level, check it
                        if ((pSpotMap[index] == (byte)255) && Test8AdjPel(pSpotMap, index, x, maxn))
                        {
                            change = false;
                            pSpotMap[index] = m;

                            pPel = new PEL();

                            pPel.xCoord = colInc;
                            pPel.yCoord = y;
                            pPel.index = index;
                            pPel.distance = m;

                            // Store the pel position integers
                            pPelList[(int)maxn].Insert(0, pPel);

                        }
                    }

                    // Skip pels that will fill the gap left when looking at '8 Adj' pels.
                    index = index + sum + 2;
                }

                // The next window starts one row down and one column right, so start moves by a
                // row plus one.
                start = start + x + 1;
                rowEnd--; colEnd--;

                maxn++;

            } while (!change && maxn < hack_max_dist_transform_depth);

            // After 250 passes, any pixel still 255 in the next window gets 250 and is appended to
            // bucket 250 without a neighbour test.
            if (maxn >= hack_max_dist_transform_depth)
            {
                index = start;

                for (y = maxn + 1; y < rowEnd; y++)
                {
                    for (colInc = maxn + 1; colInc < colEnd; colInc++)
                    {
                        index++;

                        // If this Pel is not yet 'calculated' for this level, check it
                        if (pSpotMap[index] == (byte)255)
                        {
                            pSpotMap[index] = hack_max_dist_transform_depth;

                            pPel = new PEL();

                            pPel.xCoord = colInc;
                            pPel.yCoord = y;
                            pPel.index = index;
                            pPel.distance = hack_max_dist_transform_depth;

                            // Store the pel position integers
                            pPelList[(int)maxn].Add(pPel);
                        }
                    }

                    // Skip pels that will fill the gap left when looking at '8 Adj' pels.
                    index = index + sum + 2;
                }
            }

            // maxn was incremented after the final empty pass, so maxn - 1 is the highest level
            // labelled. Pixels at that level sit in bucket maxn - 2, which WatershedAlg reads as
            // pPelList[max - 1].
            return (int)maxn - 1;
        }

        /// <summary>
        /// Seeds the watershed by setting every top-level pixel back to 255 and moving it to
        /// pMaxList as a peak. From here on, 255 means the pixel is owned by a grown region.
        /// </summary>
        private static bool TakeMaxLevelPels(List<PEL> pPelList, List<PEL> pMaxList, byte[] pSpotMap)
        {
            foreach (PEL pel in pPelList)
            {
                pSpotMap[pel.index] = 255;
                pMaxList.Add(pel);
            }
            pPelList.Clear();

            return true;
        }

        /// <summary>
        /// Grows regions into one level's bucket in rounds until a round accepts nothing. Accepted
        /// pixels stay TEMP_PIXEL during the round and become 255 only afterwards. Within a round,
        /// a fresh acceptance therefore counts toward a neighbour's mask but not toward its
        /// adjacency test. Accepted and already-owned pixels leave the bucket, and the rest stay
        /// for RejectSplitPels.
        /// </summary>
        private bool TakeAdjacentNonSplitPels(List<PEL> pPelList, byte[] pSpotMap, CSize SpotSize)
        {
            int pixInd, mask, tmp2;
            PEL ppel;
            int SpotMacroWidth = SpotSize.cx;

            int foundThisRound = 1; // makes the loop run at least once.
            while (foundThisRound == 1)
            {
                //
                // For each pel in the current round, check to see if it is adjacent to a peak.  
                // If it is, compute "mask" to enclose the pattern of pels adjascent to the point 
                // in question.  Look up the result of this mask in a list to decide whether or 
                // not to accept the point into the shrink wrapped collection, and act accordingly.
                int index = (pPelList.Count == 0) ? -1 : 0;

                Boolean changed;
                int ii;
                foundThisRound = 0;
                while (index >= 0)
                {
                    int skip = index;
                    ppel = pPelList[index];

                    if (++index == pPelList.Count)
                        index = -1;

                    // A pixel already owned by a region is dropped from the bucket without further
                    // checks.
                    if (pSpotMap[ppel.index] == 255)
                    {
                        pPelList.RemoveAt(skip);
                        index--;
                        continue;
                    }

                    // Only continue if the current pel is adjacent to a peak.                    
                    // This is the whole thrust of the watershed algorithm!!
                    changed = IsAnAdjPelOn(pSpotMap, ppel, SpotMacroWidth);
                    if (!changed)
                        continue;

                    // Now compute mask for the pel in question.
                    mask = 0;

                    // Set offset1 to the top left of an 3 x 3 grid centred around the peak
                    tmp2 = -SpotMacroWidth - SpotMacroWidth;
                    // tmp2 starts two rows up and gains a row per outer pass, so it visits the
                    // rows above, at and below the pixel. Example: taken neighbours above and to
                    // the right give 64 + 8 = 72.
                    for (ii = -1; ii < 2; ii++)
                    {
                        tmp2 += SpotMacroWidth;

                        for (int jj = -1; jj < 2; jj++)
                        {
                            if ((ii == 0) && (jj == 0))
                                continue;

                            pixInd = ppel.index + tmp2 + jj;
                            // TEMP_PIXEL counts as well as 255, so a run of bucket pixels can be
                            // accepted one after another within the same round.
                            if ((pSpotMap[pixInd] == TEMP_PIXEL) || (pSpotMap[pixInd] == 255))
                                mask += m_mask[ii + 1][jj + 1];
                        }
                    }

                    if (m_lut[mask] == 0)
                        continue;

                    // If point accepted take note and mark pel.
                    foundThisRound = 1;
                    pSpotMap[ppel.index] = TEMP_PIXEL;
                    ppel.distance = TEMP_PIXEL; // Kills any further (but pointless checks).                    
                }

                // With no acceptances the bucket cannot grow further, and the while condition ends
                // the loop.
                if (foundThisRound != 1)
                    continue;

                // Promote the accepted pels and remove them from the list.
                index = 0;
                // Element 0 is read without a count check. This point is reached only after an
                // acceptance, so the bucket holds at least that pixel.
                do
                {
                    var index_to_remove = index;
                    ppel = pPelList[index];

                    if (++index == pPelList.Count)
                        index = -1;

                    if (ppel.distance == TEMP_PIXEL)
                    {
                        pSpotMap[ppel.index] = 255;
                        pPelList.RemoveAt(index_to_remove);
                        index--;
                    }
                } while (index >= 0);
            }
            return true;
        }

        /// <summary>
        /// Runs after growth stops, so a pixel left in the bucket that still touches a region was
        /// refused by m_lut. Such a pixel becomes SPLIT_PIXEL, moves to pSplitList and leaves the
        /// bucket. Pixels touching no region stay for TakeNewPeakPels.
        /// </summary>
        private static bool RejectSplitPels(List<PEL> pPelList, byte[] pSpotMap, CSize SpotSize, List<PEL> pSplitList)
        {
            PEL pel;
            int numCols;
            int idx;

            numCols = SpotSize.cx;
            idx = (pPelList.Count == 0) ? -1 : 0;
            if (idx >= 0)
            {
                do
                {
                    int skip = idx;
                    pel = pPelList[idx];
                    if (++idx == pPelList.Count)
                        idx = -1;

                    if (IsAnAdjPelOn(pSpotMap, pel, numCols))
                    {
                        pSpotMap[pel.index] = SPLIT_PIXEL;
                        pSplitList.Add(pel);
                        pPelList.RemoveAt(skip);
                        idx--;
                    }
                } while (idx >= 0);
            }
            return true;
        }

        /// <summary>
        /// Leftover pixels touch no region, so they start new ones and are set to 255. Above level
        /// 1 they are also moved to the front of pMaxList and removed from the bucket. At level 1
        /// they are only set to 255 and stay in the bucket, so they never become peaks for
        /// CheckPeakAxes.
        /// </summary>
        static
        private bool TakeNewPeakPels(List<PEL> pPelList, List<PEL> pMaxList, byte[] pSpotMap, int lev)
        {
            {
                int idx = (pPelList.Count < 1) ? -1 : 0;
                if (lev > 1)
                {

                    // Other levels in list have already been demoted.
                    while (idx >= 0)
                    {
                        PEL pel = pPelList[idx];
                        if (++idx == pPelList.Count)
                            idx = -1;

                        pSpotMap[pel.index] = 255;
                        pMaxList.Insert(0, pel);
                        pPelList.RemoveAt(0);
                        idx--;
                    }
                }
                else
                {
                    while (idx >= 0)
                    {
                        PEL pel = pPelList[idx];
                        if (++idx == pPelList.Count)
                            idx = -1;

                        pSpotMap[pel.index] = 255;
                    }
                }
            }

            return true;
        }
        /// <summary>
        /// Builds a Bresenham line from (xStart, yStart) to (xEnd, yEnd) into pixel[0..MaxIndex],
        /// where MaxIndex must equal max(|dx|, |dy|), as CheckAxis passes it. Offsets are built in
        /// the positive quadrant from both ends toward the middle, then shifted and mirrored to the
        /// real direction. Example: (2,5) to (5,3) gives offsets (0,0),(1,1),(2,1),(3,2) with
        /// Reflect 0, and final pixels (2,5),(3,4),(4,4),(5,3). It always returns true.
        /// </summary>
        private static bool FindLinePixels(int xStart, int yStart, int xEnd, int yEnd, CPoint[] pixel, int MaxIndex)
        {
            int absX, absY, Position, PositionHigh, PositionLow, Reflect, pixIter, halfIter;

            // For MaxIndex 4 the loop fills [1] and [3] and the middle [2] is set afterwards. For
            // MaxIndex 3 the loop fills [1] and [2] and there is no middle.
            halfIter = ((MaxIndex + 1) / 2);

            absX = Math.Abs((int)xEnd - (int)xStart);
            absY = Math.Abs((int)yEnd - (int)yStart);

            /* START WITH EDGE CONDITIONS                             */
            /* Vertical line                                          */
            if (xStart == xEnd)
            {
                // For a vertical line, Reflect is 1 when going down, so the mapping adds the
                // offsets to y. Going up uses the Reflect 0 branch, which subtracts them.
                for (int ii = 0; ii <= MaxIndex; ii++)
                {
                    pixel[ii].x = 0;
                    pixel[ii].y = ii;
                }
                if ((int)yEnd > (int)yStart) Reflect = 1; else Reflect = 0;
            }

            /* Slope is between -1 and 1                              */
            else if ((int)absX >= (int)absY)
            {

                /* From tangent calculate initial position,  */
                Position = 2 * absY - absX;

                // Position is the decision term. When it is non-negative the minor axis steps and
                // PositionLow (2*absY - 2*absX) is added; otherwise PositionHigh (2*absY) is
                // added.
                PositionHigh = 2 * absY;
                PositionLow = PositionHigh - 2 * absX;

                // Reflect is 1 for a positive slope, and a horizontal line gives 0. xEnd - xStart
                // cannot be zero here because the vertical case was handled first.
                if ((float)(yEnd - yStart + 0f) / (float)(xEnd - xStart) > 0) Reflect = 1; else Reflect = 0;
                var curX = 0;
                var curY = 0;

                /* Define start and end positions in direction and     */
                /* symmetric positions around mid point (for speed)    */
                pixel[0].x = 0;
                pixel[0].y = 0;
                pixel[MaxIndex].x = (Int32)absX;
                pixel[MaxIndex].y = (Int32)absY;

                for (pixIter = 1; pixIter < halfIter; pixIter++)
                {
                    /* Adjust POSITION */
                    if (Position >= 0.0)
                    {
                        curY++; Position = Position + PositionLow;
                    }
                    else Position = Position + PositionHigh;
                    curX++;

                    /* Output line as symmetric pixel pairs around        */
                    /* mid point.                                         */
                    pixel[pixIter].x = curX;
                    pixel[pixIter].y = curY;
                    pixel[MaxIndex - pixIter].x = (Int32)absX - curX;
                    pixel[MaxIndex - pixIter].y = (Int32)absY - curY;
                }
                // When MaxIndex is even, the middle pixel has no partner. pixIter equals
                // MaxIndex/2 here, and the middle is stepped once more from the last computed
                // position.
                if (pixIter + pixIter == MaxIndex)
                {

                    /* Up date if up by one at middle */
                    if (Position >= 0.0) curY++;
                    curX++;
                    pixel[pixIter].x = curX;
                    pixel[pixIter].y = curY;

                }
                /* Steeper slope: proceed as above except increment incline for each     */
                /* location rather than position                       */
            }
            else
            {
                // Same as the shallow case with the axes swapped: y steps on every pixel, and x
                // steps when the decision term is non-negative.
                Position = 2 * absX - absY;

                PositionHigh = 2 * absX;
                PositionLow = PositionHigh - 2 * absY;

                if ((float)(yEnd - yStart + 0f) / (float)(xEnd - xStart) > 0) Reflect = 1; else Reflect = 0;
                var curX = 0;
                var curY = 0;

                pixel[0].x = 0;
                pixel[0].y = 0;
                pixel[MaxIndex].x = (Int32)absX;
                pixel[MaxIndex].y = (Int32)absY;

                for (pixIter = 1; pixIter < halfIter; pixIter++)
                {
                    /* Adjust POSITION */
                    if (Position >= 0.0)
                    {
                        curX++; Position = Position + PositionLow;
                    }
                    else Position = Position + PositionHigh;
                    curY++;
                    pixel[pixIter].x = curX;
                    pixel[pixIter].y = curY;
                    pixel[MaxIndex - pixIter].x = (Int32)absX - curX;
                    pixel[MaxIndex - pixIter].y = (Int32)absY - curY;
                }
                if (pixIter + pixIter == MaxIndex)
                {
                    /* Adjust final up pixel */
                    if (Position >= 0.0)
                        curX++;
                    curY++;
                    pixel[pixIter].x = curX;
                    pixel[pixIter].y = curY;
                }
            }

            /* Remake the line using the calculate slope but    */
            /* starting at the actual top left coordinates of the line  */
            /* Reflect on X is slope is greater than zero               */
            if (Reflect == 1)
            {
                // Reflect 1 means dx and dy share a sign, so both offsets are added when moving
                // right and subtracted when moving left. Reflect 0 means opposite signs, so one
                // coordinate is added and the other subtracted.
                if (xEnd >= xStart)
                {
                    for (pixIter = 0; pixIter <= MaxIndex; pixIter++)
                    {
                        pixel[pixIter].x = pixel[pixIter].x + xStart;
                        pixel[pixIter].y = pixel[pixIter].y + yStart;
                    }
                }
                else
                {
                    for (pixIter = 0; pixIter <= MaxIndex; pixIter++)
                    {
                        pixel[pixIter].x = -pixel[pixIter].x + xStart;
                        pixel[pixIter].y = -pixel[pixIter].y + yStart;
                    }
                }

                /* Reflect Y if slope is less than zero */
            }
            else
            {
                if (xEnd >= xStart)
                {
                    for (pixIter = 0; pixIter <= MaxIndex; pixIter++)
                    {
                        pixel[pixIter].x = xStart + pixel[pixIter].x;
                        pixel[pixIter].y = yStart - pixel[pixIter].y;
                    }
                }
                else
                {
                    for (pixIter = 0; pixIter <= MaxIndex; pixIter++)
                    {
                        pixel[pixIter].x = -pixel[pixIter].x + xStart;
                        pixel[pixIter].y = pixel[pixIter].y + yStart;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True when any of the eight neighbours is 255, that is, owned by a grown region. Like
        /// Test8AdjPel, it needs the pixel at least one row and column inside the map.
        /// </summary>
        private static bool IsAnAdjPelOn(byte[] pSpotMap, PEL pPel, int numCols)
        {
            int index, row, col, adjLen;

            // index to top left 8 adj pel.
            adjLen = -numCols - numCols;

            for (row = -1; row < 2; row++)
            {
                adjLen += numCols;

                for (col = -1; col < 2; col++)
                {
                    if ((row == 0) && (col == 0))   // Skip self.
                        continue;

                    index = pPel.index + adjLen + col;

                    if (pSpotMap[index] == (byte)255)
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Marks the pixel TEMP_PIXEL before queuing it, so the fill never queues the same pixel
        /// twice. distance is left unset, and the method always returns true.
        /// </summary>
        private static bool AddFillPixel(byte[] pPixelArray, List<PEL> pFillList, int iSeed, int jSeed, int index)
        {
            // Place dest pixel value into pixel...
            pPixelArray[index] = TEMP_PIXEL;

            // ...and add it to pFillList.
            PEL pel = new PEL();
            pel.xCoord = iSeed;
            pel.yCoord = jSeed;
            pel.index = index;

            pFillList.Add(pel);
            return true;
        }

        /// <summary>
        /// Flood fill over 8-connected pixels equal to origValue, using pFillList as a queue. Each
        /// step takes element 0, removes it and queues matching neighbours, which AddFillPixel
        /// turns to TEMP_PIXEL. CheckAxis passes SPLIT_PIXEL and a stride of numCols + 2, so one
        /// seed turns a whole connected cut into TEMP_PIXEL. The loop ends when the queue is empty.
        /// </summary>
        private static bool Fill8ConnectedPels(byte[] pPixelArray, List<PEL> pFillList, int numCols, int origValue, int a)
        {
            int i, j, index, indexOff;

            PEL pel;
            int idx = (pFillList.Count < 1) ? -1 : 0;

            while (idx >= 0)
            {
                pel = pFillList[idx];
                if (++idx == pFillList.Count)
                    idx = -1;

                i = pel.xCoord;
                j = pel.yCoord;
                index = pel.index;
                pFillList.RemoveAt(0);
                idx--;

                // 8 surrounding pels.

                // pixel above...
                indexOff = index - numCols;
                if (pPixelArray[indexOff] == origValue)
                    if (!AddFillPixel(pPixelArray, pFillList, i, j - 1, indexOff)) return false;

                // below
                indexOff = index + numCols;
                if (pPixelArray[indexOff] == origValue)
                    if (!AddFillPixel(pPixelArray, pFillList, i, j + 1, indexOff)) return false;

                // left
                indexOff = index - 1;
                if (pPixelArray[indexOff] == origValue)
                    if (!AddFillPixel(pPixelArray, pFillList, i - 1, j, indexOff)) return false;

                // right
                indexOff = index + 1;
                if (pPixelArray[indexOff] == origValue)
                    if (!AddFillPixel(pPixelArray, pFillList, i + 1, j, indexOff)) return false;

                // right above...
                indexOff = index - numCols + 1;
                if (pPixelArray[indexOff] == origValue)
                    if (!AddFillPixel(pPixelArray, pFillList, i + 1, j - 1, indexOff)) return false;

                // left above...
                indexOff = index - numCols - 1;
                if (pPixelArray[indexOff] == origValue)
                    if (!AddFillPixel(pPixelArray, pFillList, i - 1, j - 1, indexOff)) return false;

                // right below...
                indexOff = index + numCols + 1;
                if (pPixelArray[indexOff] == origValue)
                    if (!AddFillPixel(pPixelArray, pFillList, i + 1, j + 1, indexOff)) return false;

                // left below
                indexOff = index + numCols - 1;
                if (pPixelArray[indexOff] == origValue)
                    if (!AddFillPixel(pPixelArray, pFillList, i - 1, j + 1, indexOff)) return false;

                // idx is recomputed from the count because the removal and the appends above leave
                // it stale.
                idx = (pFillList.Count < 1) ? -1 : 0;
            }

            // Done.     
            return true;

        }

        /// <summary>
        /// Works from the top level down. The top level seeds regions; then for each lower level
        /// the pixels are grown into regions, leftover neighbours of regions are marked as cuts,
        /// and isolated leftovers become new peaks. Cuts are marked before new peaks exist, so a
        /// new peak cannot produce cuts at its own level. Bucket max-1 holds level max, and
        /// SplitOne calls this only when max is at least 2.
        /// </summary>
        private bool WatershedAlg(List<PEL> pMaxList, int max, byte[] pSpotMap, List<PEL>[] pPelList, List<PEL> pSplitList, CSize SpotSize)
        {
            if (!TakeMaxLevelPels(pPelList[max - 1], pMaxList, pSpotMap)) return false;

            max--;
            do
            {
                if (!TakeAdjacentNonSplitPels(pPelList[max - 1], pSpotMap, SpotSize)) return false;

                if (!RejectSplitPels(pPelList[max - 1], pSpotMap, SpotSize, pSplitList)) return false;

                if (!TakeNewPeakPels(pPelList[max - 1], pMaxList, pSpotMap, max)) return false;

                max--;

            } while (max > 0);
            return true;
        }

        /// <summary>
        /// numPixels is the full rectangle area, later used as the map length when restoring
        /// TEMP_PIXEL values. The first deflation drops the one-pixel frame and gives the interior
        /// width that CheckAxis uses as numCols; the map itself is two columns wider.
        /// </summary>
        private static bool KillDuffSplits(List<PEL> pMaxList, byte[] pSpotMap, double SplitScale, CRect SpotRect, CSize SpotSize, CTiff pTiff)
        {
            int numPixels;

            // Do not include border stripe in stats.
            numPixels = SpotRect.Width() * SpotRect.Height();
            SpotRect.DeflateRect(1, 1, 1, 1);
            SpotSize.cx = SpotRect.Width();
            SpotSize.cy = SpotRect.Height();

            // GetSimplePixelValues reads Width()+1 by Height()+1 values. Trimming one more on the
            // right and bottom offsets that +1, so the buffer rows match numCols.
            SpotRect.DeflateRect(0, 0, 1, 1);
            var pPixelValues = pTiff.GetSimplePixelValues(SpotRect);

            CheckPeakAxes(pMaxList, pSpotMap, pPixelValues, SpotSize.cx, SplitScale, numPixels);

            return true;
        }
        /// <summary>
        /// Runs CheckAxis once for each unordered pair of peaks, then leaves pMaxList empty. After
        /// each outer pass, element 0 is removed and both indices drop by one, so the new first
        /// peak pairs with every later one. Example: peaks A, B and C give A-B, A-C, then B-C.
        /// pMaxList[0] is read before any count check, so at least one peak is required; SplitOne's
        /// path supplies the top level.
        /// </summary>
        private static bool CheckPeakAxes(List<PEL> pMaxList, byte[] pSpotMap, uint[] pPixelValues, int numCols, double SplitScale, long numPixels)
        {
            int ii, jj;

            ii = 0;
            while (ii >= 0)
            {
                PEL pel1 = pMaxList[ii];
                if (++ii == pMaxList.Count)
                    ii = -1;

                jj = ii;

                // Now double loop from ii.
                while (jj >= 0)
                {
                    PEL pel2 = pMaxList[jj];
                    if (++jj == pMaxList.Count)
                        jj = -1;

                    CheckAxis(pSpotMap, pel1, pel2, pPixelValues, numCols, SplitScale);
                }

                pMaxList.RemoveAt(0);
                ii--;
                jj--;
            }

            // Refilled cuts rejoin the spot as 255 only after all pairs are checked. Until then,
            // their TEMP_PIXEL value already reads as non-cut for later pairs.
            for (int pixel = 0; pixel < numPixels; pixel++)
                if (pSpotMap[pixel] == TEMP_PIXEL)
                    pSpotMap[pixel] = 255;// WHITE_PIXEL;

            return true;
        }

        /// <summary>
        /// Decides whether the cut between two peaks stays, by following the line between them. It
        /// goes on only if the interior crosses exactly one run of values at or below SPLIT_PIXEL
        /// with no background pixel, and the first such pixel from pel1's end is SPLIT_PIXEL. A
        /// kept-or-dropped outcome then follows from peak distance and intensity.
        /// </summary>
        private static bool CheckAxis(byte[] pSpotMap, PEL pPel1, PEL pPel2, uint[] PixelValues, int numCols, double SplitScale)
        {
            CPoint[] pPixel;
            int axisLength, countStart, Index2, k, pixIndex;
            double verticalLevel;
            bool splitThisPair;
            List<PEL> pFillList;

            int dx = Math.Abs(pPel1.xCoord - pPel2.xCoord);
            int dy = Math.Abs(pPel1.yCoord - pPel2.yCoord);
            axisLength = dx;
            if (dy > dx)
                axisLength = dy;
            // axisLength is the number of pixels on the line, max(dx, dy) + 1. Below 3 there is no
            // pixel between the peaks to test.
            axisLength++;

            if (axisLength < 3)
                return true;

            pPixel = new CPoint[axisLength];

            Index2 = axisLength - 1;
            if (!FindLinePixels(pPel1.xCoord, pPel1.yCoord, pPel2.xCoord, pPel2.yCoord, pPixel, Index2))
                return false;

            // Skip end pixels.
            countStart = 0;
            pFillList = new List<PEL>();

            for (k = 1; k < Index2; k++)
            {
                // Map indices use the full stride numCols + 2, while buffer indices subtract 1
                // from x and y for the frame. Example: point (3,2) with numCols 10 is map index 27
                // and buffer index 12.
                pixIndex = pPixel[k].y * (numCols + 2) + pPixel[k].x;
                // A background pixel sets countStart to 2, so with the increment below the count
                // can never end at 1 and the pair is skipped.
                if (pSpotMap[pixIndex] == 0)
                    countStart = 2;

                // Each run of consecutive values at or below SPLIT_PIXEL adds one, and the inner
                // loop steps k past the run. Example: interior 255,253,253,255 counts 1, while
                // 255,253,255,255,253 counts 2.
                if (pSpotMap[pixIndex] <= SPLIT_PIXEL)
                {
                    // start of overlap
                    countStart++;
                    k++;
                    do
                    {
                        pixIndex = pPixel[k].y * (numCols + 2) + pPixel[k].x;
                        k++;
                    } while (k < Index2 && pSpotMap[pixIndex] <= SPLIT_PIXEL);
                }
            }

            if (countStart != 1)
                return true;

            // Now work out how deeply the clusters overlap...   
            // Only interested in overlaps  ie. axes with split pixels on them.

            k = 0;

            // Pass by end pixel
            do
            {
                // This finds k, the first interior position from pel1's end holding a value at or
                // below SPLIT_PIXEL. Any value other than SPLIT_PIXEL there ends the check and
                // keeps the cut.
                k++;
                pixIndex = pPixel[k].y * (numCols + 2) + pPixel[k].x;
            } while (k < Index2 && pSpotMap[pixIndex] > SPLIT_PIXEL);

            if (pSpotMap[pixIndex] != SPLIT_PIXEL)
                return true;

            splitThisPair = true;

            // Peaks closer than 1.41 times (pel2.distance - 2) skip the intensity test, and the
            // cut is dropped. Example: pel2.distance 6 gives 5.64, so peaks 5 pixels apart lose
            // their cut.
            if (Math.Sqrt((double)((pPel1.xCoord - pPel2.xCoord) * (pPel1.xCoord - pPel2.xCoord) + (pPel1.yCoord - pPel2.yCoord) * (pPel1.yCoord - pPel2.yCoord))) > 1.41 * (pPel2.distance - 2))
            {
                // If full 3 pixel wide overlap there, dont obey.
                if ((k > 1) || (pPel1.distance == 2))
                {
                    // verticalLevel is SplitScale times the intensity interpolated between the two
                    // end pixels at position k. Example: end values 100 and 200, Index2 4, k 2 and
                    // scale 0.88 give (2*100 + 2*200)/4 * 0.88 = 132. With k 1 and pel1.distance
                    // other than 2 this test is skipped and the cut is dropped.
                    verticalLevel = SplitScale * (double)(((Index2 - k) * (double)PixelValues[((int)pPixel[0].y - 1) * (numCols) + (int)pPixel[0].x - 1]
                                                                 + (double)(k) * (double)PixelValues[((int)pPixel[Index2].y - 1) * numCols + (int)pPixel[Index2].x - 1])) / Index2;

                    // The cut is kept (splitThisPair false) if the pixel at k reads below the
                    // level. It is also kept if the axis neighbour at k-1 or k+1, where that lies
                    // inside the line, reads below it. A value of 120 at k in the example above
                    // keeps it.
                    int radix = ((int)pPixel[k].y - 1) * numCols + pPixel[k].x - 1;
                    if (PixelValues[radix] < verticalLevel)
                        splitThisPair = false;
                    else
                    {
                        if (k > 1)
                        {
                            radix = ((int)pPixel[k - 1].y - 1) * numCols + pPixel[k - 1].x - 1;
                            if (PixelValues[radix] < verticalLevel)
                                splitThisPair = false;
                        }

                        if (k <= (Index2 - 2))
                        {
                            radix = ((int)pPixel[k + 1].y - 1) * numCols + pPixel[k + 1].x - 1;
                            if (PixelValues[radix] < verticalLevel)
                                splitThisPair = false;
                        }
                    }
                }
            }

            // splitThisPair true drops the cut. The seed at pixel k and every SPLIT_PIXEL
            // 8-connected to it become TEMP_PIXEL, so SplitOne no longer zeroes them.
            if (splitThisPair)
            {
                if (!AddFillPixel(pSpotMap, pFillList, pPixel[k].x, pPixel[k].y, pixIndex))
                    return false;

                if (!Fill8ConnectedPels(pSpotMap, pFillList, (int)numCols + 2, SPLIT_PIXEL, TEMP_PIXEL))
                    pFillList.Clear();
            }

            return true;
        }
    }
}
