/*
 * Cuts a foreground blob in a byte mask into separate pieces along watershed lines, writing the
 * result back into the same mask. SplitSpot runs distTransform to label every foreground pixel
 * (255) with its ring distance 1..250 and bucket it by level. WatershedAlg then re-floods from the
 * highest level down, marking the pixels where separate floods meet as split pixels. Unless the
 * split scale is 100, KillDuffSplits compares image intensities along lines between flood peaks
 * and restores split lines that show no dip below the interpolated peak intensity. Last, the split
 * pixels still standing are set to 0. All steps share the mask's byte codes: 0 background, 1..250
 * distance, 253 split, 254 temporary, 255 foreground or flooded.
 */
using System.Collections.Generic;

namespace CALTADEX.Port.ColonyCounting
{
    public class CSpotSplitObject
    {
        /// <summary>
        /// Maps SplitFactor 1..9 to the factor applied to the interpolated peak intensity in
        /// CheckAxis; index 0 is never read because GetSplitScale returns 0 outside 1..9, and the
        /// 100.0 entry for factor 9 makes SplitOne skip KillDuffSplits entirely.
        /// </summary>
        private static readonly double[] m_splitScaleLUT = {
    0.0,
    0.72,
    0.80,
    0.88,
    0.92,
    0.96,
    0.98,
    0.99,
    1.00,
    100.00,
  };


        /// <summary>
        /// Both marker values sit above the largest distance label (250) and below 255, so they can
        /// never be confused with a distance or a flooded pixel.
        /// </summary>
        private const byte TEMP_PIXEL = 254;
        private const byte SPLIT_PIXEL = 253;

        /// <summary>
        /// Indexed by the 8-bit neighbourhood code built from m_mask; a nonzero entry lets a pixel
        /// join the flood in TakeAdjacentNonSplitPels. It is rebuilt by every instance.
        /// </summary>
        public int[] m_lut;
        /// <summary>
        /// Bit weight for each of the eight neighbours, addressed as [rowOffset + 1][colOffset +
        /// 1]; the centre stays 0, so each neighbour contributes a distinct bit and the summed code
        /// always lies in 0..255.
        /// </summary>
        public int[][] m_mask;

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

            // Example: if only the top (64) and left (16) neighbours are flooded the code is 80
            // and m_lut[80] is 1, so the pixel joins; top-left (128) plus bottom-right (1) gives
            // 129, and m_lut[129] is 0, so it does not.
            m_mask = new int[3][];
            m_mask[0] = new int[3];
            m_mask[1] = new int[3];
            m_mask[2] = new int[3];
            m_mask[2][2] = 1;
            m_mask[2][1] = 2;
            m_mask[2][0] = 4;
            m_mask[1][2] = 8;
            m_mask[1][0] = 16;
            m_mask[0][2] = 32;
            m_mask[0][1] = 64;
            m_mask[0][0] = 128;
        }

        /// <summary>
        /// Returns false only if SplitOne fails; otherwise true when the watershed produced at
        /// least one split pixel. The map is changed in place either way.
        /// </summary>
        public bool SplitSpot(CTiff pTiff, byte[] pSpotMap, CRect SpotRect, CSize SpotSize, int SplitFactor)
        {
            double SplitScale;
            int NofSplitPels = 0;

            SplitScale = GetSplitScale(SplitFactor);
            if (!SplitOne(SplitScale, SpotRect, SpotSize, pSpotMap, ref NofSplitPels, pTiff))
            {
                return false;
            }

            // SplitOne counts every entry of its split list, including ones KillDuffSplits later
            // restored, so this is true whenever any split pixel was found.
            return (NofSplitPels > 0);
        }

        /// <summary>
        /// Runs the whole pipeline on one mask. The mask must carry a one-pixel background frame,
        /// because the neighbour tests read one pixel beyond every pixel they visit without bounds
        /// checks.
        /// </summary>
        private bool SplitOne(double SplitScale, CRect SpotRect, CSize SpotSize, byte[] pSpotMap, ref int pNofSplitPels, CTiff pTiff)
        {
            int i, MaxSplits;
            List<PEL>[] PelList;
            List<PEL> MaxList, SplitList;
            int max;

            // A ring distance cannot exceed half the smaller side, so this many level lists
            // suffice; e.g. a 20 by 31 map gives 10 lists.
            MaxSplits = System.Math.Min(SpotSize.cx, SpotSize.cy) / 2;
            PelList = new List<PEL>[MaxSplits];
            for (i = 0; i < MaxSplits; i++)
            {
                PelList[i] = new List<PEL>();
            }
            MaxList = new List<PEL>();
            SplitList = new List<PEL>();
            // Returns the highest distance label assigned, or 0 for a mask with no 255 pixels.
            max = distTransform(pSpotMap, SpotSize, PelList);

            // When the largest distance is 1 or less no watershed runs, and the map is left
            // holding the distance labels distTransform wrote.
            if (max > 1)
            {
                if (!WatershedAlg(MaxList, max, pSpotMap, PelList, SplitList, SpotSize))
                {
                    return false;
                }

                // A scale of 100 (factor 9) keeps every split; any other scale, including the 0
                // returned for an out-of-range factor, runs the intensity check.
                if ((SplitScale < 100.0) && (SplitList.Count > 0))
                {
                    if (!KillDuffSplits(MaxList, pSpotMap, SplitScale, SpotRect, SpotSize, pTiff))
                    {
                        return false;
                    }
                }

                // Split pixels that KillDuffSplits flooded back have already become 255, so only
                // those still marked 253 are cut to background here.
                foreach (var entry in SplitList)
                {
                    if (pSpotMap[entry.index] == SPLIT_PIXEL)
                    {
                        pSpotMap[entry.index] = 0;
                    }
                    pNofSplitPels++;
                }
            }

            for (i = 0; i < MaxSplits; i++)
            {
                FreePelList(PelList[i]);
            }
            FreePelList(MaxList);
            FreePelList(SplitList);

            return true;
        }

        /// <summary>
        /// Out-of-range factors yield 0; since pixel values are unsigned, CheckAxis then never
        /// finds a value below its threshold.
        /// </summary>
        private static double GetSplitScale(int SplitFactor)
        {
            if ((SplitFactor < 1) || (SplitFactor > 9))
            {
                return 0;
            }

            return m_splitScaleLUT[SplitFactor];
        }

        private static bool FreePelList(List<PEL> x)
        {
            x.Clear();
            return true;
        }

        /// <summary>
        /// True if any of the eight neighbours of index holds exactly n; the caller guarantees
        /// index is at least one row and column inside the map.
        /// </summary>
        private static bool Test8AdjPel(byte[] pSpotMap, int index, int numCols, int n)
        {
            int rylIndex, colIndex, i;

            // Starts one row above so adding colIndex -1..1 reaches the three pixels of that row,
            // then moves down one row per outer pass.
            i = -numCols;
            for (rylIndex = -1; rylIndex < 2; rylIndex++)
            {
                for (colIndex = -1; colIndex < 2; colIndex++)
                {
                    if (rylIndex != 0 || colIndex != 0)
                    {
                        if (pSpotMap[index + i + colIndex] == n)
                        {
                            return true;
                        }
                    }
                }
                i += numCols;
            }
            return false;
        }

        /// <summary>
        /// Peels the blob ring by ring: in pass n every 255 pixel touching a pixel labelled n gets
        /// label n + 1 and goes into list n. Passes stop after one changes nothing or at 250
        /// passes.
        /// </summary>
        private static int distTransform(byte[] pSpotMap, CSize SpotSize, List<PEL>[] pPelList)
        {
            int numRows, numCols, i, x1, y1, x2;
            byte n;
            int index;
            bool NewMax;

            numRows = SpotSize.cy;
            numCols = SpotSize.cx;
            n = 0;
            NewMax = false;

            // x1 and y1 are exclusive row and column limits and x2 the start of the scan; each
            // pass shrinks the window by one pixel on every side, since a pixel within n of the
            // edge cannot reach label n + 1 when the frame is background.
            x1 = numRows - 1;
            y1 = numCols - 1;
            x2 = numCols;

            do
            {
                // After the inner loop index rests one before the window's right limit; adding 2n
                // + 2 lands it one before the next row's first column. For n = 0 the inner loop
                // covers numCols - 2 columns, which plus 2 is one full row.
                i = n + n;
                byte n1 = (byte)(n + 1);
                index = x2;
                NewMax = true;
                for (int rowIndex = n + 1; rowIndex < x1; rowIndex++)
                {
                    for (int colIndex = n + 1; colIndex < y1; colIndex++)
                    {
                        index++;
                        if (pSpotMap[index] == 255)
                        {
                            // Updating in place is sound within a pass: newly written labels are n
                            // + 1 and never match the n being tested, so a pixel labelled in this
                            // pass cannot spread the label further until the next pass.
                            if (Test8AdjPel(pSpotMap, index, numCols, n))
                            {
                                NewMax = false;
                                pSpotMap[index] = n1;
                                PEL entry = new PEL();
                                entry.xCoord = colIndex;
                                entry.yCoord = rowIndex;
                                entry.index = index;
                                entry.distance = n1;
                                // Entries are inserted at the front, so each list holds its level
                                // in reverse scan order.
                                pPelList[n].Insert(0, entry);
                            }
                        }
                    }
                    index += i + 2;
                }
                // Moves the start down one row and right one column to follow the shrinking
                // window.
                x2 += numCols + 1;
                x1--;
                y1--;
                n++;
            }
            while ((!NewMax) && (n < 250));

            // After 250 passes, whatever is still 255 is labelled 250 in a single sweep and put
            // into list n instead of being peeled further.
            if (n >= 250)
            {
                index = x2;
                for (int rowIndex = n + 1; rowIndex < x1; rowIndex++)
                {
                    for (int colIndex = n + 1; colIndex < y1; colIndex++)
                    {
                        index++;
                        if (pSpotMap[index] == 255)
                        {
                            pSpotMap[index] = 250;
                            PEL entry = new PEL();
                            entry.xCoord = colIndex;
                            entry.yCoord = rowIndex;
                            entry.index = index;
                            entry.distance = 250;
                            pPelList[n].Add(entry);
                        }
                    }
                    index += i + 2;
                }
            }
            // n was incremented past the final empty pass, so n - 1 is the highest label written;
            // e.g. labels written in passes 0 and 1, none in pass 2, gives n = 3 and returns 2.
            return n - 1;
        }

        /// <summary>
        /// Seeds the flood with every pixel of the highest level; each becomes a peak in pMaxList
        /// and is set to 255 so later levels can grow from it.
        /// </summary>
        private static bool TakeMaxLevelPels(List<PEL> pPelList, List<PEL> pMaxList, byte[] pSpotMap)
        {
            foreach (var entry in pPelList)
            {
                pSpotMap[entry.index] = 255;
                pMaxList.Add(entry);
            }
            pPelList.Clear();

            return true;
        }

        /// <summary>
        /// Grows the flood into this level one ring per pass. A pixel joins only if it touches a
        /// 255 pixel and m_lut accepts its neighbourhood code; passes repeat until one adds
        /// nothing. Joined pixels are removed from the list.
        /// </summary>
        private bool TakeAdjacentNonSplitPels(List<PEL> pPelList, byte[] pSpotMap, CSize SpotSize)
        {
            int rowIndex, colIndex, index1, col_back, TouchCount;
            PEL entry;
            int numCols = SpotSize.cx;

            do
            {
                // Traversal pattern used throughout: index is advanced before the element is
                // processed and becomes -1 at the end; after RemoveAt, the decrement keeps index
                // on the element that slid into the removed slot.
                var index = (pPelList.Count == 0) ? -1 : 0;
                TouchCount = 0;
                while (index >= 0)
                {
                    int x = index;
                    entry = pPelList[index];
                    if (++index == pPelList.Count)
                        index = -1;

                    // Entries already flooded leave the list without being examined further.
                    if (pSpotMap[entry.index] == 255)
                    {
                        pPelList.RemoveAt(x);
                        index--;
                    }
                    else if (IsAnAdjPelOn(pSpotMap, entry, numCols))
                    {
                        // Builds the neighbourhood code from both 255 and TEMP neighbours, so a
                        // pixel that joined earlier in this pass shapes its neighbours' codes even
                        // though it cannot yet make them eligible, which needs a 255 neighbour.
                        colIndex = 0;
                        col_back = -numCols - numCols;
                        for (rowIndex = -1; rowIndex < 2; rowIndex++)
                        {
                            col_back += numCols;
                            for (int j = -1; j < 2; j++)
                            {
                                if (rowIndex != 0 || j != 0)
                                {
                                    index1 = entry.index + col_back + j;
                                    if (pSpotMap[index1] == 255 || pSpotMap[index1] == TEMP_PIXEL)
                                    {
                                        colIndex += m_mask[rowIndex + 1][j + 1];
                                    }
                                }
                            }
                        }
                        if (m_lut[colIndex] != 0)
                        {
                            // Marking TEMP rather than 255 keeps this pass from feeding on its own
                            // additions; the distance field doubles as the flag the commit loop
                            // below searches for.
                            pSpotMap[entry.index] = TEMP_PIXEL;
                            entry.distance = TEMP_PIXEL;
                            TouchCount = 1;
                        }
                    }
                }

                // Commits the pass: every TEMP entry becomes 255 and leaves the list. This loop
                // starts at index 0 without a count check, which holds because a touched entry
                // exists.
                if (TouchCount != 0)
                {
                    index = 0;
                    while (index >= 0)
                    {
                        int x = index;
                        entry = pPelList[index];
                        if (++index == pPelList.Count)
                            index = -1;
                        if (entry.distance == TEMP_PIXEL)
                        {
                            pSpotMap[entry.index] = 255;
                            pPelList.RemoveAt(x);
                            index--;
                        }
                    }
                }
            }
            while (TouchCount == 1);

            return true;  /* Return with pel data loaded */
        }

        /// <summary>
        /// Pixels of this level that still touch the flood after growth stalled are ones m_lut
        /// refused; they are marked 253 and moved to the split list, forming the lines between
        /// separate floods.
        /// </summary>
        private static bool RejectSplitPels(List<PEL> pPelList, byte[] pSpotMap, CSize SpotSize, List<PEL> pSplitList)
        {
            PEL entry;
            int numCols = SpotSize.cx;
            var index = (pPelList.Count == 0) ? -1 : 0;
            while (index >= 0)
            {
                int i = index;
                entry = pPelList[index];
                if (++index == pPelList.Count)
                    index = -1;
                if (IsAnAdjPelOn(pSpotMap, entry, numCols))
                {
                    pSpotMap[entry.index] = SPLIT_PIXEL;
                    pSplitList.Add(entry);
                    pPelList.RemoveAt(i);
                    index--;
                }
            }

            return true;
        }

        /// <summary>
        /// Pixels of this level that touch no flood start new basins. Above level 1 they become
        /// 255, are pushed to the front of pMaxList and removed; at level 1 they are only set to
        /// 255 and stay in the list, never becoming peaks.
        /// </summary>
        private static bool TakeNewPeakPels(List<PEL> pPelList, List<PEL> pMaxList, byte[] pSpotMap, int lev)
        {
            PEL entry;

            var index = (pPelList.Count < 1) ? -1 : 0;

            if (lev > 1)
            {
                // Each iteration reads element 0, removes it and the loop step pulls index back to
                // 0, so the list is drained front to back; index becomes -1 on the last element
                // and the step makes it -2.
                for ( ; index >= 0; index--)
                {
                    entry = pPelList[index];
                    if (++index == pPelList.Count)
                        index = -1;

                    pSpotMap[entry.index] = 255;
                    pMaxList.Insert(0, entry);
                    pPelList.RemoveAt(0);
                }

                return true;
            }

            while (index >= 0)
            {
                entry = pPelList[index];
                if (++index == pPelList.Count)
                    index = -1;

                pSpotMap[entry.index] = 255;
            }

            return true;
        }

        /// <summary>
        /// Fills pixel[0..MaxIndex] with a midpoint (Bresenham) line from start to end. MaxIndex
        /// must equal max(|dx|, |dy|) because the end point is written at pixel[MaxIndex].
        /// </summary>
        private static bool FindLinePixels(int xStart, int yStart, int xEnd, int yEnd, CPoint[] pixel, int MaxIndex)
        {
            int index;
            int ady, astep, dstep, du, dv, u, v, uend, k;

            // Number of steps taken from each end; the line is built symmetrically from both ends
            // toward the middle.
            index = (MaxIndex + 1) / 2;
            du = System.Math.Abs(xEnd - xStart);
            dv = System.Math.Abs(yEnd - yStart);

            // Vertical line: offsets (0, k), with direction set by uend below.
            if (xStart == xEnd)
            {
                for (k = 0; k <= MaxIndex; k++)
                {
                    pixel[k].x = 0;
                    pixel[k].y = k;
                }
                if (yEnd > yStart)
                {
                    uend = 1;
                }
                else
                {
                    uend = 0;
                }
            }
            else
            {
                // X-major case, in offsets where u and v are both nonnegative. dstep is the
                // midpoint decision value, astep its increment when v stays and ady its increment
                // when v steps.
                if (du >= dv)
                {
                    dstep = dv + dv - du;
                    astep = dv + dv;
                    ady = astep - du - du;

                    // uend is 1 when dx and dy share a sign, which decides below how the
                    // nonnegative offsets are mirrored onto the real coordinates.
                    if ((float)(yEnd - yStart) / (xEnd - xStart) > 0)
                    {
                        uend = 1;
                    }
                    else
                    {
                        uend = 0;
                    }

                    u = 0;
                    v = 0;
                    pixel[0].x = 0;
                    pixel[0].y = 0;
                    pixel[MaxIndex].x = du;
                    pixel[MaxIndex].y = dv;
                    // Example: du = 4, dv = 2, MaxIndex = 4 gives dstep 0, astep 4, ady -4; k = 1
                    // steps v to make (1,1) and mirrors (3,1), leaving dstep -4; the odd middle
                    // step then adds (2,1), giving (0,0) (1,1) (2,1) (3,1) (4,2).
                    for (k = 1; k < index; k++)
                    {
                        if (dstep >= 0)
                        {
                            v++;
                            dstep += ady;
                        }
                        else
                        {
                            dstep += astep;
                        }
                        u++;
                        pixel[k].x = u;
                        pixel[k].y = v;
                        pixel[MaxIndex - k].x = du - u;
                        pixel[MaxIndex - k].y = dv - v;
                    }
                    if (k + k == MaxIndex)  /* If MaxIndex was even do odd last pair */
                    {
                        if (dstep >= 0)
                        {
                            v++;
                        }
                        u++;
                        pixel[k].x = u;
                        pixel[k].y = v;
                    }
                }
                else
                {
                    // Y-major case: same scheme with the roles of u and v swapped.
                    dstep = du + du - dv;
                    astep = du + du;
                    ady = astep - dv - dv;
                    if ((float)(yEnd - yStart) / (xEnd - xStart) > 0)
                    {
                        uend = 1;
                    }
                    else
                    {
                        uend = 0;
                    }

                    u = 0;
                    v = 0;
                    pixel[0].x = 0;
                    pixel[0].y = 0;
                    pixel[MaxIndex].x = du;
                    pixel[MaxIndex].y = dv;
                    for (k = 1; k < index; k++)
                    {
                        if (dstep >= 0)
                        {
                            u++;
                            dstep += ady;
                        }
                        else
                        {
                            dstep += astep;
                        }
                        v++;
                        pixel[k].x = u;
                        pixel[k].y = v;
                        pixel[MaxIndex - k].x = du - u;
                        pixel[MaxIndex - k].y = dv - v;
                    }
                    if (k + k == MaxIndex)  /* If MaxIndex was even do odd last pair */
                    {
                        if (dstep >= 0)
                        {
                            u++;
                        }
                        v++;
                        pixel[k].x = u;
                        pixel[k].y = v;
                    }
                }
            }

            // Maps offsets to coordinates: uend 1 moves both axes the same way, forward if xEnd >=
            // xStart, else backward; uend 0 moves x forward and y backward, or the reverse. A
            // vertical line falls into uend 0 with x unchanged when it runs upward.
            if (uend == 1)
            {
                if (xEnd >= xStart)
                {
                    for (k = 0; k <= MaxIndex; k++)
                    {
                        pixel[k].x += xStart;
                        pixel[k].y += yStart;
                    }
                }
                else
                {
                    for (k = 0; k <= MaxIndex; k++)
                    {
                        pixel[k].x = -pixel[k].x + xStart;
                        pixel[k].y = -pixel[k].y + yStart;
                    }
                }
            }
            else
            {
                if (xEnd >= xStart)
                {
                    for (k = 0; k <= MaxIndex; k++)
                    {
                        pixel[k].x = xStart + pixel[k].x;
                        pixel[k].y = yStart - pixel[k].y;
                    }
                }
                else
                {
                    for (k = 0; k <= MaxIndex; k++)
                    {
                        pixel[k].x = -pixel[k].x + xStart;
                        pixel[k].y += yStart;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// True if any of the eight neighbours is exactly 255; TEMP and split pixels do not count.
        /// </summary>
        private static bool IsAnAdjPelOn(byte[] pSpotMap, PEL pPel, int numCols)
        {
            int rowIndex, colIndex, col_back;

            col_back = -numCols - numCols;
            for (rowIndex = -1; rowIndex < 2; rowIndex++)
            {
                col_back += numCols;
                for (colIndex = -1; colIndex < 2; colIndex++)
                {
                    if ((rowIndex != 0) || (colIndex != 0))
                    {
                        if (pSpotMap[pPel.index + col_back + colIndex] == 255)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Marks the pixel TEMP at enqueue time so it cannot be queued twice, then appends it to
        /// the fill queue.
        /// </summary>
        private static bool AddFillPixel(byte[] pPixelArray, List<PEL> pFillList, int iSeed, int jSeed, int index)
        {
            pPixelArray[index] = TEMP_PIXEL;

            PEL entry = new PEL();
            entry.xCoord = iSeed;
            entry.yCoord = jSeed;
            entry.index = index;
            pFillList.Add(entry);

            return true;
        }

        /// <summary>
        /// Breadth-first flood: each step takes the front entry and queues every 8-neighbour equal
        /// to origValue as TEMP. Neighbours are read without bounds checks, so origValue must not
        /// occur on the map's outer frame.
        /// </summary>
        private static bool Fill8ConnectedPels(byte[] pPixelArray, List<PEL> pFillList, int numCols, int origValue, int destValue)
        {
            var index = (pFillList.Count < 1) ? -1 : 0;
            int n;
            PEL entry;
            int iWork, jWork, indexWork;

            while (index >= 0)
            {
                entry = pFillList[index];
                if (++index == pFillList.Count)
                    index = -1;

                iWork = entry.xCoord;
                jWork = entry.yCoord;
                indexWork = entry.index;
                // The entry just read is always element 0, so this removal plus the decrement and
                // the reset at the end of the loop make the list behave as a FIFO queue.
                pFillList.RemoveAt(0);
                index--;

                n = indexWork - numCols;
                if ((pPixelArray[n] == origValue) && (!AddFillPixel(pPixelArray, pFillList, iWork, jWork - 1, n)))
                {
                    return false;
                }

                n = indexWork + numCols;
                if ((pPixelArray[n] == origValue) && (!AddFillPixel(pPixelArray, pFillList, iWork, jWork + 1, n)))
                {
                    return false;
                }

                n = indexWork - 1;
                if ((pPixelArray[n] == origValue) && (!AddFillPixel(pPixelArray, pFillList, iWork - 1, jWork, n)))
                {
                    return false;
                }

                n = indexWork + 1;
                if ((pPixelArray[n] == origValue) && (!AddFillPixel(pPixelArray, pFillList, iWork + 1, jWork, n)))
                {
                    return false;
                }

                n = indexWork - numCols + 1;
                if ((pPixelArray[n] == origValue) && (!AddFillPixel(pPixelArray, pFillList, iWork + 1, jWork - 1, n)))
                {
                    return false;
                }

                n = indexWork - numCols - 1;
                if ((pPixelArray[n] == origValue) && (!AddFillPixel(pPixelArray, pFillList, iWork - 1, jWork - 1, n)))
                {
                    return false;
                }

                n = indexWork + numCols + 1;
                if ((pPixelArray[n] == origValue) && (!AddFillPixel(pPixelArray, pFillList, iWork + 1, jWork + 1, n)))
                {
                    return false;
                }

                n = indexWork + numCols - 1;
                if ((pPixelArray[n] == origValue) && (!AddFillPixel(pPixelArray, pFillList, iWork - 1, jWork + 1, n)))
                {
                    return false;
                }
                index = (pFillList.Count < 1) ? -1 : 0;
            }
            return true;
        }

        /// <summary>
        /// Floods from the peaks down through each lower level. Each level is first grown from
        /// existing floods, then its leftover pixels that touch a flood become split pixels, then
        /// its remaining untouched pixels start new peaks.
        /// </summary>
        private bool WatershedAlg(List<PEL> pMaxList, int max, byte[] pSpotMap, List<PEL>[] pPelList, List<PEL> pSplitList, CSize SpotSize)
        {
            /* Take the peak pels first */
            if (!TakeMaxLevelPels(pPelList[max - 1], pMaxList, pSpotMap))
            {
                return false;
            }
            // Requires max of at least 2, which SplitOne checks, so the loop below visits at least
            // list 0.
            max--;

            /* Now keep looping until all the pels are allocated. */
            do
            {
                // The three steps must run in this order: RejectSplitPels treats whatever growth
                // left behind as split, and TakeNewPeakPels only sees pixels that neither step
                // took.
                if (!TakeAdjacentNonSplitPels(pPelList[max - 1], pSpotMap, SpotSize))
                {
                    return false;
                }
                if (!RejectSplitPels(pPelList[max - 1], pSpotMap, SpotSize, pSplitList))
                {
                    return false;
                }
                if (!TakeNewPeakPels(pPelList[max - 1], pMaxList, pSpotMap, max))
                {
                    return false;
                }
                max--;
            }
            while (max > 0);

            return true;
        }

        /// <summary>
        /// Works out the inner image rect, fetches its pixel values and checks every pair of peaks.
        /// numPixels keeps the full mask size so the TEMP cleanup sweeps the whole map including
        /// the frame.
        /// </summary>
        private static bool KillDuffSplits(List<PEL> pMaxList, byte[] pSpotMap, double SplitScale, CRect SpotRect, CSize SpotSize, CTiff pTiff)
        {
            long numPixels;
            uint[] pPixelValues;

            numPixels = SpotRect.Width() * SpotRect.Height();
            // Removing the one-pixel frame gives the image width used as numCols, so mask
            // coordinates minus 1 index the pixel values.
            SpotRect.DeflateRect(1, 1, 1, 1);
            SpotSize.cx = SpotRect.Width();
            SpotSize.cy = SpotRect.Height();
            SpotRect.DeflateRect(0, 0, 1, 1);

            pPixelValues = pTiff.GetSimplePixelValues(SpotRect);
            CheckPeakAxes(pMaxList, pSpotMap, pPixelValues, SpotSize.cx, SplitScale, numPixels);

            return true;
        }

        /// <summary>
        /// Runs CheckAxis once for each unordered pair of peaks; e.g. peaks A, B, C give (A,B),
        /// (A,C), (B,C). Each outer step pairs element 0 with every later element, then removes it,
        /// so pMaxList ends empty. Afterwards every TEMP pixel, meaning a split line judged
        /// unwanted, becomes 255.
        /// </summary>
        private static bool CheckPeakAxes(List<PEL> pMaxList, byte[] pSpotMap, uint[] pPixelValues, int numCols, double SplitScale, long numPixels)
        {
            var index1 = 0;
            while (index1 >= 0)
            {
                PEL entry1 = pMaxList[index1];
                if (++index1 >= pMaxList.Count)
                    index1 = -1;

                var index2 = index1;
                while (index2 >= 0)
                {
                    PEL entry2 = pMaxList[index2];
                    if (++index2 >= pMaxList.Count)
                        index2 = -1;

                    CheckAxis(pSpotMap, entry1, entry2, pPixelValues, numCols, SplitScale);
                }

                pMaxList.RemoveAt(0);
                index1--;
                index2--;
            }

            for (int i = 0; i < numPixels; i++)
            {
                if (pSpotMap[i] == TEMP_PIXEL)
                {
                    pSpotMap[i] = 255;
                }
            }

            return true;
        }

        /// <summary>
        /// Decides for one peak pair whether the split line between them is kept. When the straight
        /// line between the peaks crosses exactly one run of non-flooded pixels with no background,
        /// the first point of that run is a split pixel, and the intensity there does not fall
        /// below the scaled interpolation of the two peak intensities, the connected split pixels
        /// are marked TEMP so they are later restored.
        /// </summary>
        private static bool CheckAxis(byte[] pSpotMap, PEL pPel1, PEL pPel2, uint[] PixelValues, int numCols, double SplitScale)
        {
            int deltax, lineLength, numSplitPels, index;
            CPoint[] pixel;
            double axisValue;
            int MaxIndex;
            int n, n1, n2;

            deltax = System.Math.Abs(pPel1.xCoord - pPel2.xCoord);
            // Chebyshev length plus one: the number of pixels the line will have, which also sizes
            // the pixel array.
            lineLength = System.Math.Max(System.Math.Abs(pPel1.yCoord - pPel2.yCoord), deltax) + 1;

            // With fewer than three points there is no interior point that could hold a split.
            if (lineLength < 3)
            {
                return true;
            }

            pixel = new CPoint[lineLength];

            MaxIndex = lineLength - 1;

            if (!FindLinePixels(pPel1.xCoord, pPel1.yCoord, pPel2.xCoord, pPel2.yCoord, pixel, MaxIndex))
            {
                return false;
            }

            numSplitPels = 0;
            List<PEL> FillList = new List<PEL>();

            // Counts runs of non-flooded points strictly between the peaks. A background point
            // sets the count to 2, so after its own run is added the count is at least 3 and the
            // pair is skipped.
            for (index = 1; index < MaxIndex; index++)
            {
                // The mask is numCols + 2 wide because numCols is the width of the image without
                // the frame.
                n = pixel[index].y * (numCols + 2) + pixel[index].x;
                if (pSpotMap[n] == 0)
                {
                    numSplitPels = 2;
                }

                // TEMP pixels count as flooded here, so a split line already restored for an
                // earlier pair does not count as a crossing.
                if (pSpotMap[n] <= SPLIT_PIXEL)
                {
                    numSplitPels++;
                    index++;
                    do
                    {
                        n = pixel[index].y * (numCols + 2) + pixel[index].x;
                        index++;
                    }
                    while ((index < MaxIndex) && (pSpotMap[n] <= SPLIT_PIXEL));
                }
            }

            if (numSplitPels == 1)
            {
                index = 0;
                // Walks from the first interior point until the first non-flooded one; index then
                // holds its position along the line.
                do
                {
                    index++;
                    n = pixel[index].y * (numCols + 2) + pixel[index].x;
                }
                while ((index < MaxIndex) && (pSpotMap[n] > SPLIT_PIXEL));

                if (pSpotMap[n] == SPLIT_PIXEL)
                {
                    n1 = 1;

                    // Only considers keeping the split when the peaks lie farther apart than 1.41
                    // times the second peak's distance less 2; e.g. distance 5 gives a threshold
                    // of 4.23, so peaks 6 pixels apart pass.
                    if (System.Math.Sqrt((pPel1.xCoord - pPel2.xCoord) * (pPel1.xCoord - pPel2.xCoord) + (pPel1.yCoord - pPel2.yCoord) * (pPel1.yCoord - pPel2.yCoord)) > 1.41 * (pPel2.distance - 2))
                    {
                        if ((index > 1) || (pPel1.distance == 2))
                        {
                            // Linear interpolation of the two peak intensities at position index,
                            // scaled; e.g. peaks 200 and 100, MaxIndex 10, index 4 give (6·200 +
                            // 4·100)/10 = 160, which at scale 0.80 becomes 128. The −1 offsets
                            // convert mask coordinates, which include the frame, to image
                            // coordinates.
                            axisValue = SplitScale * ((MaxIndex - index) * (double)PixelValues[(pixel[0].y - 1) * numCols + (pixel[0].x - 1)] + index * (double)PixelValues[(pixel[MaxIndex].y - 1) * numCols + (pixel[MaxIndex].x - 1)]) / MaxIndex;

                            n2 = (pixel[index].y - 1) * numCols + (pixel[index].x - 1);
                            // Any value below the threshold at the split point, or at its line
                            // neighbours on either side when those are interior, keeps the split;
                            // otherwise n1 stays 1.
                            if (PixelValues[n2] < axisValue)
                            {
                                n1 = 0;
                            }
                            else
                            {
                                if (index > 1)
                                {
                                    n2 = (pixel[index - 1].y - 1) * numCols + (pixel[index - 1].x - 1);
                                    if (PixelValues[n2] < axisValue)
                                    {
                                        n1 = 0;
                                    }
                                }

                                if (index <= MaxIndex - 2)
                                {
                                    n2 = (pixel[index + 1].y - 1) * numCols + (pixel[index + 1].x - 1);
                                    if (PixelValues[n2] < axisValue)
                                    {
                                        n1 = 0;
                                    }
                                }
                            }
                        }
                    }

                    // n1 set means the split is dropped: the split pixel and every split pixel
                    // 8-connected to it are marked TEMP, which CheckPeakAxes later turns into 255.
                    if (n1 != 0)
                    {
                        if (!AddFillPixel(pSpotMap, FillList, pixel[index].x, pixel[index].y, n))
                        {
                            return false;
                        }
                        if (!Fill8ConnectedPels(pSpotMap, FillList, numCols + 2, SPLIT_PIXEL, TEMP_PIXEL))
                        {
                            FillList.Clear();
                        }
                    }
                }
            }

            return true;
        }
    }
}
