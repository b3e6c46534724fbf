using System;
using System.Runtime.CompilerServices;

namespace CALTADEX.Port.D
{
	class CSignalProcessor : CCurveFit
	{
		public const int NO_OF_COLOURS = 8;

		public enum ePeakType { SP_BASELINE, SP_PEAK, SP_TROUGH };

		public static readonly int[] MultiColours = new int[] { 0x00000000, 0x007F0000, 0x00007F00, 0x0000007F, 0x00FF0000, 0x0000FF00, 0x000000FF, 0x00FF00FF };

		protected ePeakType[] m_Peaks;
		protected int m_PeakCount;
		protected int[] m_PeakClassifications;
		protected float m_Quality;
		protected float[] m_LocalQualities;

		public int GetPeakCount() { return m_PeakCount; }
		public float GetQuality() { return m_Quality; }

		public CSignalProcessor()
		{
			m_Peaks = null;
			m_PeakClassifications = null;
			m_PeakCount = 0;
			m_Quality = 0;
			m_LocalQualities = null;
		}


		public void NoiseReduction(int OperatorSize, int NoOfPasses)
		{
			// Clamp the kernel to at least 3 points and no wider than the curve, then force it odd
			// so it has a centre sample.
			OperatorSize = Math.Max(OperatorSize, 3);
			OperatorSize = Math.Min(OperatorSize, m_wPtCount);
			if (OperatorSize % 2 == 0)				// Must be an odd number !
				OperatorSize --;

			int half_size = OperatorSize / 2;
			CCurvePt[] output_graph = Alloc.array<CCurvePt>(m_wPtCount);
			// The first and last half_size samples cannot hold a full kernel, so they are copied
			// unchanged into the output.
			for (int i = 0; i < half_size; i++)
			{
				output_graph[i] = m_pcptPoints[i];
				output_graph[m_wPtCount - 1 - i] = m_pcptPoints[m_wPtCount - 1 - i];
			}

			// Index j starts at half_size so that j + k never goes below zero, and stops before
			// the last half_size points for the same reason at the top end.
			for (int i = 0; i < NoOfPasses; i++)
			{
				for (int j = half_size; j < m_wPtCount - half_size; j++)
				{
					double total = 0;
					int op_value = 1;
					int divisor = 0;

					for (int k = -half_size; k <= half_size; k++)
					{
						double value = m_pcptPoints[j + k].GetOutput() * op_value;
						divisor += op_value;
						// Kernel weights double up to the centre and halve after it, so a 5-point
						// operator uses 1,2,4,2,1 with divisor 10; an integer weight that reaches
						// 0 contributes nothing for wider kernels.
						if (k < 0) op_value *= 2; else op_value /= 2;
						total += value;
					}

					total /= divisor;

					output_graph[j].SetInput(j);
					output_graph[j].SetOutput(total);
				}

				// Each pass writes back into the curve, so the next pass smooths the already
				// smoothed data.
				SetSamplePairs(output_graph, 0, m_wPtCount);
			}
		}

		public void InvertSignal(double HighestValue)
		{
			for (int i = 0; i < m_wPtCount; i++)
			{
				double value = HighestValue - m_pcptPoints[i].GetOutput();
				m_pcptPoints[i].SetOutput(value);
			}
		}


		public void DetectPeaks(int operator_size, int sensitivity, int per_max_peak, float max_poss, bool bDetectTroughs = false)
		{
    		m_Peaks = new ePeakType[m_wPtCount];
   			Alloc.memset(m_Peaks, ePeakType.SP_BASELINE, m_wPtCount);

			m_PeakCount = 0;
			m_PeakClassifications = null;

			// Find the spectrum's highest value's height
			double max_height = 0;

			for (int i = 0; i < m_wPtCount; i++)
			{
				max_height = Math.Max(max_height, m_pcptPoints[i].GetOutput());
			}


			// Operator size and sensitivity are scaled by max_height / max_poss. For example, a
			// height of 500 against a max_poss of 1000 halves both thresholds.
			float op_size = (float) (max_height / max_poss * operator_size);
			float peak_sensitivity = (float) (max_height / max_poss * sensitivity);
			// per_max_peak is a percentage of the tallest value. A value of 10 with a max of 500
			// drops peaks below 50.
			float min_peak_height = (float) (max_height * per_max_peak / 100.0);

			// Peaks are found first and the small ones culled before counting, so m_PeakCount and
			// the outlier flags match only the surviving peaks.
			PeakDetector(peak_sensitivity, op_size);	// Sets the m_Peaks array
			RemoveSmallestPeaks(min_peak_height);

			for (int i = 0; i < m_wPtCount; i++)
			{
				if (m_Peaks[i] != ePeakType.SP_BASELINE)
				{
					m_pcptPoints[i].SetOutlier(true);
					m_PeakCount ++;
				}
				else
					m_pcptPoints[i].SetOutlier(false);
			}

			if (bDetectTroughs) DetectTroughs(max_height);
		}

		public void PeakDetector(float sensitivity, float op_size)
		{
			float threshold = sensitivity / 1000;

			int[] peak_array = new int[m_wPtCount];
			int[] trough_array = new int[m_wPtCount];
			double[] averages = new double[m_wPtCount];
			for (int i = 0; i < m_wPtCount; i ++)
			{
				// This is a 1-2-1 weighted average that repeats the edge sample at both ends, so
				// index i-1 or i+1 never leaves the array.
				double average = 2 * m_pcptPoints[i].GetOutput();
				average += m_pcptPoints[Math.Max(0, i - 1)].GetOutput();
				average += m_pcptPoints[Math.Min(m_wPtCount - 1, i + 1)].GetOutput();
				averages[i] = average / 4.0;
			}

			for (int i = 1; i < m_wPtCount - 1; i ++)
			{
				double diff = averages[i] - averages[i - 1];

				// Each step is coded as rise (+1), fall (-1) or flat (0). The trough coding uses a
				// threshold ten times larger, so it only registers clear slopes.
				if (Math.Abs(diff) < threshold)
					peak_array[i] = 0;
				else if (diff < 0)
					peak_array[i] = -1;
				else
					peak_array[i] = 1;

				if (Math.Abs(diff) < threshold * 10)
					trough_array[i] = 0;
				else if (diff < 0)
					trough_array[i] = -1;
				else
					trough_array[i] = 1;
			}

			int j, pos = 0;

			for (int i = 1; i < m_wPtCount - 1; i ++)
			{
				bool peak_found = false;

				if (peak_array[i] == 1)
				{
					// The scan walks the rise, then any flat top, and accepts a peak only if a
					// fall or the end of the data follows.
					for (j = i + 1; j < m_wPtCount - 1 && peak_array[j] == 1; j ++);
					int rise_end = j - 1;

					for (; j < m_wPtCount - 1 && peak_array[j] == 0; j ++);
					int fall_start = j - 1;
					
					if (j == m_wPtCount - 1 || peak_array[j] == -1)
					{
						// Find the highest value in the rise and fall.
						double max_val = 0;
						pos = rise_end;
						for (int g = rise_end; g <= fall_start; g ++)
						{
							if (averages[g] > max_val)
							{
								max_val = averages[g];
								pos = g;
							}
						}

						m_Peaks[pos] = ePeakType.SP_PEAK;

						peak_found = true;
					}

					while (j < m_wPtCount - 1 && peak_array[j] == -1) { j ++; }

					// A peak rising less than op_size above both its rise start and its fall end
					// is treated as noise.
					if (peak_found && averages[pos] - averages[i] < op_size && 
														averages[pos] - averages[j-1] < op_size)
						m_Peaks[pos] = ePeakType.SP_BASELINE;

					// Get rid of flat peaks here...
					if (peak_found)
					{
						bool no_change = false;
						// If no step in the span passes the tenfold threshold, the peak is too
						// flat to keep.
						for (int g = i; g < j; g ++)
						{
							if (trough_array[g] != 0)
								no_change = true;
						}

						if (!no_change)
							m_Peaks[pos] = ePeakType.SP_BASELINE;
					}

					// Skip to the last sample of the fall so the next rise is scanned from there.
					i = j - 1;
				}
			}

			// OK, that doesn't catch everything - there can be a low 
			// first peak that lies within the range of a high second peak;
			// if this is the case, simply remove it.
			bool bPeakFound = true;
			int first_peak_pos = 0;
			for (int i = 1; i < m_wPtCount - 1; i ++)
			{
				if (m_Peaks[i] == ePeakType.SP_PEAK)
				{
					if(bPeakFound)
					{
						bPeakFound = false;
						first_peak_pos = i;
					}
					else
					{
						// Find the lowest value between.
						double lowest = Double.MaxValue;
						for (int k = first_peak_pos + 1; k < i; k ++)
						{
							if (averages[k] < lowest)
								lowest = averages[k];
						}

						// Two neighbouring peaks whose dip between them is shallower than op_size
						// on both sides are merged, and the lower one is kept as baseline.
						if (averages[first_peak_pos] - lowest < op_size && averages[i] - lowest < op_size)
						{
							// These two are deemed to be the same peak...
							if (averages[first_peak_pos] < averages[i])
								m_Peaks[first_peak_pos] = ePeakType.SP_BASELINE;
							else
								m_Peaks[i] = ePeakType.SP_BASELINE;
						}
						else
							first_peak_pos = i;
					}
				}
			}
		}

		public void RemoveSmallestPeaks(float minimum_value)
		{
			for (int i = 0; i < m_wPtCount; i ++)
			{
				if (m_Peaks[i] == ePeakType.SP_PEAK && m_pcptPoints[i].GetOutput() < minimum_value)
					m_Peaks[i] = ePeakType.SP_BASELINE;
			}
		}

		public void DetectTroughs(double max_val)
		{
			double[] averages = new double[m_wPtCount];
			double[] trough_averages = new double[m_wPtCount];
			double[] diffs = new double[m_wPtCount];
			
			// This call fills the three arrays in place. The trough search reads only diffs.
			InitialisePeakDetector(4, averages, trough_averages, diffs);	// Op size Hard-coded to 4 trial and error as best !
			AutoDetectTroughs(diffs, max_val);
			MakeSureEnoughTroughs();
		}

		public void InitialisePeakDetector(int op_size, double[] averages, double[] trough_averages, double[] diffs)
		{
			Alloc.memset(averages, 0.0, m_wPtCount);
			Alloc.memset(trough_averages, 0.0, m_wPtCount);
			Alloc.memset(diffs, 0.0, m_wPtCount);

			// The window covers op_size samples from i - op_size/2 up to i + op_size/2 - 1, which
			// keeps i + j inside the array.
			for (int i = op_size / 2; i < m_wPtCount - (op_size + 1) / 2; i ++)
			{
				for (int j = -op_size / 2; j < op_size / 2; j ++)
				{
					averages[i] += m_pcptPoints[i + j].GetOutput();
				}
			}
			
			for (int i = op_size / 2; i < m_wPtCount - (op_size + 1) / 2; i ++)
				averages[i] = averages[i] / op_size;

			for (int i = 1; i < m_wPtCount - 1; i ++)
			{
				// This sums only points i-1 and i, yet the result is divided by 4.
				for (int j = -1; j < 1; j ++)
					trough_averages[i] += m_pcptPoints[i + j].GetOutput();
			}

			for (int i = 1; i < m_wPtCount - 1; i ++)
				trough_averages[i] = trough_averages[i] / 4;

			// diffs is a central difference of trough_averages. Its first and last two entries
			// stay zero.
			for (int i = 2; i < m_wPtCount - 2; i ++)
				diffs[i] = trough_averages[i + 1] - trough_averages[i - 1];
		}

		public void AutoDetectTroughs(double[] diffs, double max_val)
		{
			double minval = Double.MaxValue;

			for (int i = 0; i < m_wPtCount; i ++)
			{
				if (m_Peaks[i] == ePeakType.SP_PEAK)
				{
					// end_pos defaults to m_wPtCount - 4 so that diffs[j + 1] stays in range when
					// no lower point is found.
					int end_pos = m_wPtCount - 4;
					minval = Double.MaxValue;

					for (int j = i + 1; j < m_wPtCount - 3; j ++)
					{
						if (m_Peaks[j] == ePeakType.SP_PEAK)
							break;		// No further peaks ALLOWED
						
						double value = m_pcptPoints[j].GetOutput();
						if (value < minval)
						{
							minval = value;
							end_pos = j;
						}
					}

					int preferred_pos = end_pos;
					for (int j = i + 1; j <= end_pos; j ++)
					{
						// A candidate trough must lie within the lowest 20% of the drop from the
						// peak to the minimum. For example, with a peak of 100 and a minimum of
						// 20, the cut-off is 36.
						if (m_pcptPoints[j].GetOutput() < (m_pcptPoints[i].GetOutput() - minval) * 0.2 + minval)
						{
							// A position qualifies either where the slope is nearly flat and
							// rising monotonically, or where the slope changes sign from falling
							// to rising.
							if ((Math.Abs(diffs[j]) < max_val / 200 && diffs[j - 1] <= diffs[j] && diffs[j] <= diffs[j + 1])
									||
								(diffs[j + 1] > 0 && diffs[j - 1] < 0))
							{	
								preferred_pos = j;
								if (m_Peaks[j] == ePeakType.SP_TROUGH && m_Peaks[j - 1] != ePeakType.SP_PEAK)
								{
									// Want to classify the one to the left ...
									preferred_pos = j - 1;
								}
								break;
							}
						}
					}

					m_Peaks[preferred_pos] = ePeakType.SP_TROUGH;
					
					minval = Double.MaxValue;
					// end_pos defaults to 3 so that diffs[j - 1] stays non-negative.
					end_pos = 3;

					for (int j = i - 1; j > 3; j --)
					{
						if (m_Peaks[j] == ePeakType.SP_PEAK)
							break;		// No further peaks ALLOWED

						double val = m_pcptPoints[j].GetOutput();
						if (val < minval)
						{
							minval = val;
							end_pos = j;
						}
					}
				
					preferred_pos = end_pos;
					for (int j = i - 1; j >= end_pos; j --)
					{
						if (m_pcptPoints[j].GetOutput() < (m_pcptPoints[i].GetOutput() - minval) * 0.2 + minval )
						{
							if ((Math.Abs(diffs[j]) < max_val / 200 && diffs[j - 1] <= diffs[j] && diffs[j] <= diffs[j + 1])
									||
								(diffs[j + 1] > 0 && diffs[j - 1] < 0))
							{	
								preferred_pos = j;
								if (m_Peaks[j] == ePeakType.SP_TROUGH && m_Peaks[j + 1] != ePeakType.SP_PEAK)
								{
									// Want to classify the one to the right ...
									preferred_pos = j + 1;
								}
								break;
							}
						}
					}
					m_Peaks[preferred_pos] = ePeakType.SP_TROUGH;
				}
	   		}

			// Remove duplicate neighbours
			int troughs = 0, prev = 0;
			bool prev_there = true;

			for (int i = 0; i < m_wPtCount; i ++)
			{
				if (m_Peaks[i] == ePeakType.SP_TROUGH)
				{
					troughs ++;
					// Between two peaks only one trough may remain. Before the first peak, a
					// second trough already removes the earlier one.
					if (troughs >= 3 || (troughs >= 2 && prev_there))
						m_Peaks[prev] = ePeakType.SP_BASELINE;

					prev = i;
				}
				if (m_Peaks[i] == ePeakType.SP_PEAK)
				{
					prev_there = false;
					troughs = 0;
				}
			}

			// After the last peak, only a single trough is allowed.
			if (troughs >= 2)
				m_Peaks[prev] = ePeakType.SP_BASELINE;


			// and three in a row...
			for (int i = 0; i < m_wPtCount - 2; i ++)
			{
				// Adjacent troughs keep the lower point. Troughs two apart keep the lowest of the
				// three.
				if (m_Peaks[i] == ePeakType.SP_TROUGH && m_Peaks[i + 1] != ePeakType.SP_PEAK)
				{
					if (m_Peaks[i + 1] == ePeakType.SP_TROUGH)
					{
						if (m_pcptPoints[i].GetOutput() < m_pcptPoints[i + 1].GetOutput())
							m_Peaks[i + 1] = ePeakType.SP_BASELINE;
						else
							m_Peaks[i] = ePeakType.SP_BASELINE;
					}

					if (m_Peaks[i + 2] == ePeakType.SP_TROUGH)
					{
						double first = m_pcptPoints[i].GetOutput();
						double middle = m_pcptPoints[i + 1].GetOutput();
						double last = m_pcptPoints[i + 2].GetOutput();

						// Find midle one, and get rid of the others...
						if (first <= middle && first <= last)
							m_Peaks[i + 2] = ePeakType.SP_BASELINE;
						else if (last <= first && last <= middle)
							m_Peaks[i] = ePeakType.SP_BASELINE;
						else if (middle <= first && middle <= last)
						{
							m_Peaks[i] = m_Peaks[i + 2] = ePeakType.SP_BASELINE;
							m_Peaks[i + 1] = ePeakType.SP_TROUGH;
						}
					}
				}
			}
		}

		/// <summary>
		/// Any pair of peaks with no trough between them gets one placed at the lowest sample
		/// between them.
		/// </summary>
		public void MakeSureEnoughTroughs()
		{
			bool trough = false;
			int last_peak = 0, pos = 0;
			double min_val = Double.MaxValue;

			for (int i = 0; i < m_wPtCount; i ++)
			{
				if (m_Peaks[i] == ePeakType.SP_TROUGH)
					trough = true;
				else if (m_Peaks[i] == ePeakType.SP_PEAK && trough)
				{
					trough = false;
					last_peak = i;
				}
				else if (m_Peaks[i] == ePeakType.SP_PEAK && !trough)
				{
					for (int j = last_peak + 1; j < i; j ++)
					{
						double val = m_pcptPoints[j].GetOutput();
						if (val < min_val)
						{
							min_val = val;
							pos = j;
						}
					}
					m_Peaks[pos] = ePeakType.SP_TROUGH;
					last_peak = i;
					min_val = Double.MaxValue;
				}
			}

			// Now, are there any peaks after the last trough?
			if (!trough && last_peak != 0)
				m_Peaks[m_wPtCount-1] = ePeakType.SP_TROUGH;
		}

		public void Normalise(double HighestValue)
		{
			// max_val starts at 0, so negative-only data still maps into range. A flat curve gives
			// my_range 0 and a division by zero.
			double max_val = 0, min_val = Double.MaxValue;

			// First, need highest and lowest values
			for (int i = 0; i < m_wPtCount; i ++)
			{
				double val = m_pcptPoints[i].GetOutput();
				max_val = Math.Max(max_val, val);
				min_val = Math.Min(min_val, val);
			}

			double my_range = max_val - min_val;
			for (int i = 0; i < m_wPtCount; i ++)
			{
				double val = m_pcptPoints[i].GetOutput();
				// For example, with min 10, max 60 and HighestValue 255, a value of 35 becomes
				// 127.5.
				val = (val - min_val) / my_range * HighestValue;
				m_pcptPoints[i].SetOutput(val);
			}
		}

		public bool IsPeakAt(int xPos)
		{
			if(m_Peaks == null)
				return false;

			if(xPos < 0 || xPos >= m_wPtCount)
				return false;

			return(m_Peaks[xPos] == ePeakType.SP_PEAK);
		}

		public bool IsTroughAt(int xPos)
		{
			if(m_Peaks == null)
				return false;

			if(xPos < 0 || xPos >= m_wPtCount)
				return false;

			return(m_Peaks[xPos] == ePeakType.SP_TROUGH);
		}

		public void AutoCorrelate(CSignalProcessor pResult, out int pWidth, out double pMax)
		{
			pWidth = 0;
			pMax = 0;

			// First do some preliminary checking to make sure everything is valid
			// We are going to need a copy of the buffer, and shifted copies
			if (m_wPtCount <= 0)
				return;

			int RecordSize = m_wPtCount;
			// The signal is zero-padded by RecordSize-1 on each side, so every lag from -(N-1) to
			// N-1 reads inside the buffer.
			int shift_range = RecordSize*3 - 2;

			// Copy the buffer, and fill up the extra space with 0's
			double[] xfrm_data = new double[shift_range];
			int L_Edge = RecordSize - 1; 
			int R_Edge = L_Edge + RecordSize - 1;

			for(int i = 0; i < shift_range; i++)
			{
				if(i < L_Edge || i > R_Edge)
					xfrm_data[i] = 0.0;
				else
					xfrm_data[i] = m_pcptPoints[i - L_Edge].GetOutput();
			}

			// Allocate storage for the result (correlation r(t)) into pData
			int pSize = (RecordSize * 2 - 1);
			CCurvePt[] pData = Alloc.array<CCurvePt>(pSize);
			pWidth = pSize;

			// Perform Cross Correlation directly, this is just the
			// Sum( f(x-j)*f(x-j+k) ) where j is an offset

			for(int j = -(RecordSize-1); j <= RecordSize-1; j++)
			{
				// Calculate the sum for this "window"
				double sum = 0.0;
				for(int i = 0; i < RecordSize; i++)
					sum += xfrm_data[i + L_Edge] * xfrm_data[i + L_Edge + j];

				pData[j + RecordSize-1].SetInput(j + (RecordSize-1));
				pData[j + RecordSize-1].SetOutput(sum);
			
				pMax = Math.Max(pMax, sum);
			}
		
			// Normalize results to range 0-255
			double nm_factor = 255 / pMax;
			pMax = 255;
			for(int i = 0; i < pSize; i++)
			{
				pData[i].SetOutput(pData[i].GetOutput() * nm_factor);
			}

			// Set and return this result stuff ...

			
			pResult.SetSamplePairs(pData, 0, pSize);

			// ---------- Fit this curve ----------

			double[] FittedCurve = new double[pSize];
			double RMS_Error;

			// The fit uses a fixed order of 14 over the correlation curve.
			pResult.FitN( 14, out RMS_Error, FittedCurve, pSize );
		}

		public void AutoCovariate(CSignalProcessor pResult, out int pWidth, out double pMax)
		{
			pWidth = 0;
			pMax = 0;

			// First do some preliminary checking to make sure everything is valid
			// We are going to need a copy of the buffer, and shifted copies
			if (m_wPtCount <= 0)
				return;

			double data_sum = 0;	// need this to calculate the mean
			for (int i = 0; i < m_wPtCount; i ++)
				data_sum += m_pcptPoints[i].GetOutput();

			// Subtracting the mean before correlating makes this an autocovariance.
			double mean = data_sum / m_wPtCount;

			int RecordSize = m_wPtCount;
			int shift_range = RecordSize*3 - 2;

			// Copy the buffer, and fill up the extra space with 0's
			double[] xfrm_data = new double[shift_range];
			int L_Edge = RecordSize - 1; 
			int R_Edge = L_Edge + RecordSize - 1;
			
			for(int i = 0; i < shift_range; i ++)
			{
				if(i < L_Edge || i > R_Edge)
					xfrm_data[i] = 0.0;
				else
					xfrm_data[i] = (m_pcptPoints[i - L_Edge].GetOutput() - mean);
			}

			// Allocate storage for the result (correlation r(t)) into pData
			int pSize = (RecordSize * 2 - 1);
			CCurvePt[] pData = Alloc.array<CCurvePt>(pSize);
			pWidth = pSize;

			// Perform Cross Correlation directly, this is just the
			// Sum( f(x-j)*f(x-j+k) ) where j is an offset

			double minval = 0;
			for(int j = -(RecordSize-1); j <= RecordSize-1; j++)
			{
				// Calculate the sum for this "window"
				double sum = 0.0;
				for(int i = 0; i < RecordSize; i++)
					sum += xfrm_data[i + L_Edge] * xfrm_data[i + L_Edge + j];

				pData[j + RecordSize-1].SetInput(j + (RecordSize-1));
				pData[j + RecordSize-1].SetOutput(sum);

				pMax = Math.Max(pMax, sum);
				minval = Math.Min(minval, sum);
			}

			// Normalize results to range 0-255
			if(minval < 0)
			{
				pMax = pMax - minval;
				for(int i = 0; i < pSize; i++)
					pData[i].SetOutput(pData[i].GetOutput() - minval);
			}	

			double nm_factor = 255 / pMax;
			pMax = 255;
			for(int i = 0; i < pSize; i++)
			{
				pData[i].SetOutput(pData[i].GetOutput() * nm_factor);
			}

			// Set and return this result stuff ...

			// Draw it on the other graph
			pResult.SetSamplePairs(pData, 0, pSize);

			// ---------- Fit this curve ----------

			double[] FittedCurve = new double[pSize];
			double RMS_Error;

			pResult.FitN( 14, out RMS_Error, FittedCurve, pSize );
		}

		public void ResetGraph()
		{
		}

		public int GetPeakWidth(int peak_pos, int height_ratio)
		{
			if (m_Peaks == null) return 0;

			peak_pos = Math.Max(peak_pos, 0);
			peak_pos = Math.Min(peak_pos, m_wPtCount - 1);

			height_ratio = Math.Max(height_ratio, 0);
			height_ratio = Math.Min(height_ratio, 100);

			if (m_Peaks[peak_pos] != ePeakType.SP_PEAK)
				return 0;	// No Peak found at this pos

			// Get the peak height, and the heights at the nearest troughs
			double peak_height = m_pcptPoints[peak_pos].GetOutput();
			// When no trough exists on a side, the curve end is used as its bound.
			int rght_pos = m_wPtCount - 1;
			for (int i = peak_pos + 1; i < m_wPtCount; i ++)
			{
				if (m_Peaks[i] == ePeakType.SP_TROUGH) { rght_pos = i; break; }
			}
			int left_pos = 0;
			for (int i = peak_pos - 1; i >= 0; i --)
			{
				if (m_Peaks[i] == ePeakType.SP_TROUGH) { left_pos = i; break; }
			}

			double l_height, r_height, avg_height;
			l_height = m_pcptPoints[left_pos].GetOutput();
			r_height = m_pcptPoints[rght_pos].GetOutput();
			avg_height = (l_height + r_height) / 2;

			// The cut-off is height_ratio percent of the way from the trough average up to the
			// peak. For example, with a peak of 100, a trough average of 20 and a ratio of 50, it
			// is 60.
			double cut_off_height = (peak_height - avg_height) * height_ratio / 100 + avg_height;

			// Now find the width for this height ratio
			int right_edge = m_wPtCount - 1;
			for (int i = peak_pos + 1; i < m_wPtCount; i ++)
			{
				if (m_pcptPoints[i].GetOutput() <= cut_off_height)
				{
					right_edge = i;
					break;
				}
			}

			int left_edge = 0;
			for (int i = peak_pos - 1; i >= 0; i --)
			{
				if (m_pcptPoints[i].GetOutput() <= cut_off_height)
				{
					left_edge = i;
					break;
				}
			}

			// The width is measured in sample positions between the first points at or below the
			// cut-off on each side.
			return right_edge - left_edge;
		}

		public bool GetTroughDetails(int peak_pos,
										out int left_pos, out double left_mag,
										out int rght_pos, out double rght_mag)
		{
			peak_pos = Math.Max(peak_pos, 0);
			peak_pos = Math.Min(peak_pos, m_wPtCount - 1);

			left_pos = rght_pos = peak_pos;
			// The outputs default to the peak position and height, so a false return still gives
			// defined values.
			left_mag = rght_mag = m_pcptPoints[peak_pos].GetOutput();

			if (m_Peaks == null) return false;	// No peaks found at all ...


			if (m_Peaks[peak_pos] != ePeakType.SP_PEAK)
				return false;	// No Peak found at this pos

			rght_pos = m_wPtCount - 1;
			for (int i = peak_pos + 1; i < m_wPtCount; i ++)
			{
				if (m_Peaks[i] == ePeakType.SP_TROUGH) { rght_pos = i; break; }
			}
			left_pos = 0;
			for (int i = peak_pos - 1; i >= 0; i --)
			{
				if (m_Peaks[i] == ePeakType.SP_TROUGH) { left_pos = i; break; }
			}

			double l_height, r_height;
			l_height = m_pcptPoints[left_pos].GetOutput();
			r_height = m_pcptPoints[rght_pos].GetOutput();

			left_mag = l_height;
			rght_mag = r_height;
			return true;
		}

		public void CalculateQualities(int NoOfSections, int UpperBound)
		{
			// get the value from here ...
			if (!IsFitValid()) return;

			NoOfSections = Math.Max(NoOfSections, 1);

			m_LocalQualities = new float[m_wPtCount];

			double Range = (double) UpperBound / 100;

			double quality_sum = 0;

			// The section length rounds up, so the last section may be shorter. For example, 100
			// points in 3 sections gives 34, 34 and 32.
			int increment = (int)Math.Ceiling(m_wPtCount / (double) NoOfSections);
			int start = 0, sect_count = 0;
			while (start < m_wPtCount)
			{
				// Find the min and max values within this area
				int end = start + increment;
				end = Math.Min(end, m_wPtCount);

				double max = 0;
				double min = Double.MaxValue;

				for (int i = start; i < end; i ++)
				{
					double val = m_pcptPoints[i].GetOutput();
					max = Math.Max(max, val);
					min = Math.Min(min, val);
				}

				// Quality is the section's value range expressed in units of UpperBound/100.
				double quality = (double) (max - min) / Range;

				quality_sum += quality;

				// Assign that to this one ...
				for (int i = start; i < end; i ++)
				{
					m_LocalQualities[i] = (float) quality;
				}

				start = end;
				sect_count ++;
			}

			m_Quality = (float) (quality_sum / sect_count);
		}

		public bool GetLocalQuality(int xPos, out float pValue)
		{
			pValue = 0;

			if (m_LocalQualities == null) return false;

			if (xPos < 0 || xPos >= m_wPtCount) return false;

			// Get the value in the valid range ...
			pValue = m_LocalQualities[xPos];
			return true;
		}

		public void ClassifyPeak(int xPos, int Class)
		{
			if (xPos < 0 || xPos >= m_wPtCount) return;

			if (m_PeakClassifications == null)
			{
				m_PeakClassifications = new int[m_wPtCount];
				Alloc.memset(m_PeakClassifications, 0, m_wPtCount);
			}

			m_PeakClassifications[xPos] = Class;
		}

		public void ClassifyAllPeaks(int TypicalSpacing)
		{
			// This only runs after at least one peak has been classified through ClassifyPeak.
			if (m_PeakClassifications == null || m_Peaks == null) return;

			// First, need to find out how may classifications exist...
			int max_class = 0;
			for (int i = 0; i < m_wPtCount;  i ++)
				max_class = Math.Max(max_class, m_PeakClassifications[i]);

			for (int class_num = 1; class_num <= max_class; class_num ++)
			{
				// Now work with only this section of data. 
				// Create an array of the positions that have just this class
				CArray<int> PeakPositions = new CArray<int>();
				
				for (int i = 0; i < m_wPtCount; i ++)
				{
					if (m_PeakClassifications[i] == class_num)
						PeakPositions.Add(i);
				}


				int class_best_spaced = GetBestPkClass(PeakPositions, TypicalSpacing);
				DeleteWrongPkClasses(PeakPositions, TypicalSpacing, class_best_spaced);
			}

			// Hopefully, the easy ones have been classified
			// Now Scan through all remaining peaks, trying to
			// Decide whether they are valid according to the 
			// expected spacing between them ...
			// the classified peaks have been designed to admit
			// them ...

			int max_spacing_deviation = TypicalSpacing / 5;

			for (int i = 0; i < m_wPtCount; i ++)
			{
				if (m_Peaks[i] == ePeakType.SP_PEAK && m_PeakClassifications[i] == 0)
				{
					// Find closest match for this one ...
					int closest  =0;
					int smallest = Int32.MaxValue;
					for (int c = 1; c <= max_class; c ++)
					{
						// Find nearest peak to the left ...
						int left_fnd = i + 1;
						bool left_found = false;
						while (left_fnd < m_wPtCount && left_found == false)
						{
							if (m_PeakClassifications[left_fnd] == c)
								left_found = true;
							else
								left_fnd ++;
						}

						// Find nearest class peak to right
						int rght_fnd = i - 1;
						bool rght_found = false;
						while (rght_fnd >= 0 && rght_found == false)
						{
							if (m_PeakClassifications[rght_fnd] == c)
								rght_found = true;
							else
								rght_fnd --;
						}

						if (rght_found && left_found)
						{
							// Found one on either side, calculate missing positions...
							int class_sep = left_fnd - rght_fnd;
	    					
							// class_code is the rounded number of typical spacings in the gap.
							// When it is 1, no extra peak fits between the two.
							int class_code = (int)(class_sep / (float) TypicalSpacing + 0.5);
							if (class_code > 1)						// Can't fit a peak in the gaps
							{
								// Calculate the peak spacing for this gap then fit its evenly over the gap
								int class_mult = (int)(class_sep / (float) class_code + 0.5);
								int end_pos = (int)((i - rght_fnd) / (float) class_mult + 0.5);
								int Match = System.Math.Abs(rght_fnd + class_mult * end_pos - i);
								if (Match < smallest)
								{
									closest = c;
									smallest = Match;
								}
							}
						}

						if (!rght_found && left_found)
						{
							int class_code = (int)((left_fnd - i) / (float)TypicalSpacing + 0.5);
							int Match = System.Math.Abs(left_fnd - TypicalSpacing * class_code - i);
							if (Match < smallest)
							{
								closest = c;
								smallest = Match;
							}
						}

						if (rght_found && !left_found)
						{
							int class_code = (int)((i - rght_fnd) / (float)TypicalSpacing + 0.5);
							int Match = System.Math.Abs(rght_fnd + TypicalSpacing * class_code - i);
							if (Match < smallest)
							{
								closest = c;
								smallest = Match;
							}
						}
					}

					if (smallest <= max_spacing_deviation)
						m_PeakClassifications[i] = closest;

				}
			}
		}

		public int GetBestPkClass(CArray<int> pPositions, int TypicalSpacing)
		{
			// NoOfPeaks counts the spacings between consecutive positions, which is one fewer than
			// the positions themselves.
			int NoOfPeaks = pPositions.GetSize() - 1;

			if (NoOfPeaks < 1)
				return -1;

			// With one spacing there is only one choice, index 0.
			if (NoOfPeaks == 1)
				return 0;

			// Now do something to find the best spacing set...
			int PrevCode = pPositions.GetAt(0);
			// Sort them arranged by their distances from the typical spacing,
			// rejecting those that are too far away...
			int[] SpacingCodes = new int[NoOfPeaks];
			int[] OrigPos;

			// First sort peaks into ascending dist from perfect match
			for (int i = 0; i < NoOfPeaks; i ++)
			{
				int CurrCode = pPositions.GetAt(i + 1);
				int Code = CurrCode - PrevCode;
				SpacingCodes[i] = Math.Abs(Code - TypicalSpacing);
				PrevCode = CurrCode;
			}

			OrigPos = new int[NoOfPeaks];
			for (int i = 0; i < NoOfPeaks; i ++)	// Initialise the order array
				OrigPos[i] = i;

			// OrigPos is permuted alongside SpacingCodes, so it still maps each sorted entry back
			// to its spacing index.
			SORT.SortArrayAscending(SpacingCodes, OrigPos, 0, NoOfPeaks - 1);

			int TooClose = TypicalSpacing / 10;
			// cut off ones that are very close to each other ...
			int GoodPeaks = NoOfPeaks;
			// Only the leading run of spacings within a tenth of the typical spacing of the best
			// one is kept. At least one always survives.
			for (int i = 1; i < NoOfPeaks; i ++)
			{
				if (SpacingCodes[i] > TooClose)
				{
					GoodPeaks = i;
					break;
				}
			}

			// Now find the one closest to the average index.
			float avg_index = (NoOfPeaks - 1) / 2f;
			float dist = NoOfPeaks;
			int best_one = 0;
			for (int i = 0; i < GoodPeaks; i ++)
			{
				float this_dist = Math.Abs(OrigPos[i] - avg_index);
				if (this_dist < dist)
				{
					dist = this_dist;
					best_one = OrigPos[i];
				}
			}

			return best_one;
		}

		public void DeleteWrongPkClasses(CArray<int> pPositions, int TypicalSpacing, int StartIndex)
		{
			if (TypicalSpacing == 0) return;

			if (StartIndex < 0 || StartIndex >= pPositions.GetUpperBound())
				return;

			int last_pos, pos;
			int max_spacing_deviation = TypicalSpacing / 5;

			int spacing;
			int max_error;
			int end_pos;
			
			// Start with this peak, and work towards the beginning
			int left_fnd = StartIndex;
			int rght_fnd = StartIndex + 1;
			// The walk to the right starts from the right-hand peak of the anchor spacing.
			last_pos = pPositions.GetAt(rght_fnd);	// Start at this peak
			rght_fnd ++;							// Start fitting on the next
			while (rght_fnd < pPositions.GetSize())
			{
				pos = pPositions.GetAt(rght_fnd);
				// Spacing is rounded to the nearest multiple of the typical spacing, and the
				// allowed error grows with that multiple.
				spacing = (int) ((pos - last_pos) / (float) TypicalSpacing + 0.5);
				max_error = max_spacing_deviation * spacing;
				int place_to_be = last_pos + TypicalSpacing * spacing;
				if (Math.Abs(pos - place_to_be) <= max_error) 
				{
					// there's a match, is there another peak that is a better match ?
					int look_ahead = rght_fnd + 1;
					bool done = false;
					int peak_to_zap = rght_fnd;
					int last_fit_err = Math.Abs(pos - place_to_be);

					// Later peaks still within tolerance of the same slot compete, and the closest
					// one wins.
					while (look_ahead < pPositions.GetSize() && done == false)
					{
						int new_pos = pPositions.GetAt(look_ahead);
						if (Math.Abs(new_pos - place_to_be) > max_error)
							done = true;
						else
						{
							int FitError = Math.Abs(new_pos - place_to_be);
							if (FitError < last_fit_err)
							{
								peak_to_zap = look_ahead;
								last_fit_err = FitError;
							}
						}
						look_ahead ++;
					}

					// Remove all this crap!
					for (int i = rght_fnd; i < peak_to_zap; i ++)
					{
						m_PeakClassifications[pPositions.GetAt(rght_fnd)] = 0;
						pPositions.RemoveAt(rght_fnd);
					}
							
					last_pos = pPositions.GetAt(rght_fnd);
					rght_fnd ++;
				}
				else
				{
					// Zap this guy...
					m_PeakClassifications[pPositions.GetAt(rght_fnd)] = 0;
					pPositions.RemoveAt(rght_fnd);
				}
			}

			// OK, Now start in the middle, and work the other way
			last_pos = pPositions.GetAt(left_fnd);
			left_fnd --;
			while (left_fnd >= 0)
			{
				pos = pPositions.GetAt(left_fnd);
				spacing = (int) ((last_pos - pos) / (float) TypicalSpacing + 0.5);
				max_error = max_spacing_deviation * spacing;
				end_pos = last_pos - TypicalSpacing * spacing;
				if (Math.Abs(pos - end_pos) <= max_error) 
				{
					// there's a match, is there another peak that is a better match ?
					int look_ahead = left_fnd - 1;
					bool done = false;
					int peak_to_zap = left_fnd;
					int last_fit_err = Math.Abs(pos - end_pos);

					while (look_ahead >= 0 && done == false)
					{
						int new_pos = pPositions.GetAt(look_ahead);
						if (Math.Abs(new_pos - end_pos) > max_error)
							done = true;
						else
						{
							int FitError = Math.Abs(new_pos - end_pos);
							if (FitError < last_fit_err)
							{
								peak_to_zap = look_ahead;
								last_fit_err = FitError;
							}
						}
						look_ahead --;
					}

					// Remove all this crap!
					for (int i = left_fnd; i > peak_to_zap; i --)
					{
						m_PeakClassifications[pPositions.GetAt(peak_to_zap + 1)] = 0;
						pPositions.RemoveAt(peak_to_zap + 1);
					}
							
					last_pos = pPositions.GetAt(peak_to_zap);
					left_fnd = peak_to_zap - 1;
				}
				else
				{
					// Zap this guy...
					m_PeakClassifications[pPositions.GetAt(left_fnd)] = 0;
					pPositions.RemoveAt(left_fnd);
				}

			}
		}

		public int GetPeakClass(int xPos)
		{
			if (m_PeakClassifications == null) return 0;

			if (xPos < 0 || xPos >= m_wPtCount) return 0;

			return m_PeakClassifications[xPos];
		}
	}
}
