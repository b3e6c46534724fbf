using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;

namespace CALTADEX.Port
{
	public static class SORT
	{
		/// <summary>
		/// Sorts the data passed in, in place, together with tracking values (that track some data that the sorting keys refer to)
		/// </summary>
		/// <remarks>This does a simple recursive quicksort of the data passed in, together with the tracking values. The first element
		/// of the range is used as the pivot, and the two partitions are gathered in temporary lists before being copied back.
		/// </remarks>
		public static void
		SortArrayAscending(int[] pToSort, int[] pToKeepTrack, int StartIndex, int EndIndex)
		{
			CArray<int> listLowerB = new CArray<int>();
			CArray<int> listTrackLowerB = new CArray<int>();
			CArray<int> listUpperB = new CArray<int>();
			CArray<int> listTrackUpperB = new CArray<int>();

			// The first element is the pivot. Values equal to it go to the upper side, so
			// duplicates end up after the pivot. Example: [3,1,3,2] gives lower [1,2] and upper
			// [3], the pivot lands at index 2, and the result is [1,2,3,3]. Each tracking value
			// moves with its key.
			int pivotValue = pToSort[StartIndex];
			int pivotTrack = pToKeepTrack[StartIndex];
			int v;
			int t;
			for (int i = StartIndex + 1; i <= EndIndex; i++)
			{
				v= pToSort[i];
				t= pToKeepTrack[i];

				if (v < pivotValue)
				{
					listLowerB.Add(v);
					listTrackLowerB.Add(t);
				}
				else
				{
					listUpperB.Add(v);
					listTrackUpperB.Add(t);
				}
			}

			int nSizeListLowerB = listLowerB.GetSize();
			int nSizeListUpperB = listUpperB.GetSize();

			int nPivotIndex = StartIndex + nSizeListLowerB;

			for (int j = 0; j < nSizeListLowerB; j++)
			{
				pToSort[StartIndex + j] = listLowerB[j];
				pToKeepTrack[StartIndex + j] = listTrackLowerB[j];
			}

			pToSort[nPivotIndex] = pivotValue;
			pToKeepTrack[nPivotIndex] = pivotTrack;

			for (int k = 0; k < nSizeListUpperB; k++)
			{
				pToSort[nPivotIndex + 1 + k] = listUpperB[k];
				pToKeepTrack[nPivotIndex + 1 + k] = listTrackUpperB[k];
			}

			// Partitions of zero or one element are already in order, so recursion happens only
			// for two or more.
			if (nSizeListLowerB > 1)
			{
				SORT.SortArrayAscending(pToSort, pToKeepTrack, StartIndex, nPivotIndex - 1);
			}

			if (nSizeListUpperB > 1)
			{
				SORT.SortArrayAscending(pToSort, pToKeepTrack, nPivotIndex + 1, EndIndex);
			}
		}

		/// <summary>
		/// Sorts the data passed in, in place, together with tracking values (that track some data that the sorting keys refer to)
		/// </summary>
		/// <remarks>See notes for SortArrayAscending(), except SORT will sort in descending order.
		/// </remarks>
		public static void
		SortArrayDescending(int[] pToSort, int[] pToKeepTrack, int StartIndex, int EndIndex)
		{
			CArray<int> listLowerB = new CArray<int>();
			CArray<int> listTrackLowerB = new CArray<int>();
			CArray<int> listUpperB = new CArray<int>();
			CArray<int> listTrackUpperB = new CArray<int>();

			int pivotValue = pToSort[StartIndex];
			int pivotTrack = pToKeepTrack[StartIndex];

			int v;
			int t;

			for (int i = StartIndex + 1; i <= EndIndex; i++)
			{
				v = pToSort[i];
				t = pToKeepTrack[i];

				// Here smaller values go after the pivot and equal or larger ones before it.
				// Example: [2,5,2,7] gives [7,5,2,2].
				if (v < pivotValue)
				{
					listUpperB.Add(v);
					listTrackUpperB.Add(t);
				}
				else
				{
					listLowerB.Add(v);
					listTrackLowerB.Add(t);
				}
			}

			int nSizeListLowerB = listLowerB.GetSize();
			int nSizeListUpperB = listUpperB.GetSize();

			int nPivotIndex = StartIndex + nSizeListLowerB;

			for (int j = 0; j < nSizeListLowerB; j++)
			{
				pToSort[StartIndex + j] = listLowerB[j];
				pToKeepTrack[StartIndex + j] = listTrackLowerB[j];
			}

			pToSort[nPivotIndex] = pivotValue;
			pToKeepTrack[nPivotIndex] = pivotTrack;

			for (int k = 0; k < nSizeListUpperB; k++)
			{
				pToSort[nPivotIndex + 1 + k] = listUpperB[k];
				pToKeepTrack[nPivotIndex + 1 + k] = listTrackUpperB[k];
			}

			if (nSizeListLowerB > 1)
			{
				SORT.SortArrayDescending(pToSort, pToKeepTrack, StartIndex, nPivotIndex - 1);
			}

			if (nSizeListUpperB > 1)
			{
				SORT.SortArrayDescending(pToSort, pToKeepTrack, nPivotIndex + 1, EndIndex);
			}

		}

		/// <summary>
		/// Performs a binary search for an approximate lower bounds index to a decreasingly-sorted integer list that indexes the given pixel value
		/// </summary>
		/// <remarks>As part of the indirect calibration process, this method can be called to calculate where to start the final calibration search.
		/// For a list decreasing in value, and some indicated pixel values, returns the lower bounds's index 
		/// (somewhere before the required one, except in unusual circumstances).
		/// </remarks>
		public static int BinarySearchPositionDecreasing(IList<double> pLookup, double nValueToFind, int nStart, int nEnd)
		{
			// The result always lies in [nStart, nEnd] when nStart <= nEnd, because m + 1 never
			// passes nEnd and a left step below nStart stops at nStart. The returned element
			// itself is never compared.
			if (nStart >= nEnd)
			{
				return nStart;
			}

			int m = ((nEnd - nStart) / 2) + nStart;

			// For a decreasing list, values at or below the target send the search left and larger
			// values send it right. The final else is reached only when a NaN makes both
			// comparisons false, so an exact match never returns m directly.
			if (pLookup[m] <= nValueToFind)
			{
				return BinarySearchPositionDecreasing(pLookup, nValueToFind, nStart, m - 1);
			}
			else if (pLookup[m] >= nValueToFind)
			{
				return BinarySearchPositionDecreasing(pLookup, nValueToFind, m + 1, nEnd);
			}
			else
			{
				return m;
			}
		}

		/// <summary>
		/// Performs a binary search for an approximate lower bounds index to an increasingly-sorted pixel value list that indexes the given integer value
		/// </summary>
		/// <remarks>As part of the indirect calibration process, this method can be called to calculate where to start the final calibration search.
		/// For a list increaing in value, and some indicated pixel values, returns the lower bounds's index 
		/// (somewhere before the required one, except in unusual circumstances).
		/// </remarks>
		public static int BinarySearchPositionIncreasing(IList<double> pLookup, double nValueToFind, int nStart, int nEnd)
		{
			if (nStart >= nEnd)
			{
				return nStart;
			}

			int m = ((nEnd - nStart) / 2) + nStart;

			// Example: searching [1,3,5,7,9] for 6 over 0..4 tests index 2 (5, go right), then
			// index 3 (7, go left to 3..2), and returns 3.
			if (pLookup[m] >= nValueToFind)
			{
				return BinarySearchPositionIncreasing(pLookup, nValueToFind, nStart, m - 1);
			}
			else if (pLookup[m] <= nValueToFind)
			{
				return BinarySearchPositionIncreasing(pLookup, nValueToFind, m + 1, nEnd);
			}
			else
			{
				return m;
			}
		}

		/// <summary>
		/// Performs a binary search for an approximate lower bounds index to an increasingly-sorted pixel value list that indexes the given integer value
		/// </summary>
		/// <remarks>As part of the indirect calibration process, this method can be called to calculate where to start the final calibration search.
		/// For a list increaing in value, and some indicated pixel values, returns the lower bounds's index 
		/// (somewhere before the required one, except in unusual circumstances).
		/// </remarks>
		public static int BinarySearchPositionIncreasing(IList<float> pLookup, double nValueToFind, int nStart, int nEnd)
		{
			if (nStart >= nEnd)
			{
				return nStart;
			}

			int m = ((nEnd - nStart) / 2) + nStart;

			// Unlike the double overloads, an exact match returns m here. When pLookup[m] is NaN
			// both tests fail, and m is also returned.
			if (pLookup[m] > nValueToFind) // write the conditions in this order to make use of numerical instability in C# and C++ implementation, to replicate old behaviour when pLookup contains NaNs
			{
				return BinarySearchPositionIncreasing(pLookup, nValueToFind, nStart, m - 1);
			}
			else if (pLookup[m] < nValueToFind) // write the conditions in this order to make use of numerical instability, to replicate old behaviour when pLookup contains NaNs
			{
				return BinarySearchPositionIncreasing(pLookup, nValueToFind, m + 1, nEnd);
			}
			else
			{
				return m;
			}
		}
	}

	/// <summary>
	/// Expedient replacements for C++ float-maths funcitions that I wasn't able to find C# equivalents for
	/// </summary>
	public static class CMath
	{
		/// <summary>
		/// Mimica C++'s std::hypot, << https://en.cppreference.com/w/cpp/numeric/math/hypot >>, which is not easily replicatable in C#, 
		/// as far as I can find, though the operation can be done in C#
		/// </summary>
		public static double hypot(double x, double y) => System.Math.Sqrt(x * x + y * y);
		/// <summary>C++'s std::max, std::min and abs, for any number type</summary>
		public static T Max<T>(T a, T b) where T : System.Numerics.INumber<T> => T.Max(a, b);
		public static T Min<T>(T a, T b) where T : System.Numerics.INumber<T> => T.Min(a, b);
		public static T Abs<T>(T a) where T : System.Numerics.INumber<T> => T.Abs(a);
	}

	/// <summary>
	/// Utility functions
	/// </summary>
	public static class Port
	{
		/// <summary>
		/// Push a prefix to the list of prefixes used to find the old C++ reference files for comparison
		/// </summary>
		public static void pushPrefix(string prefix) => _prefixes.Add(prefix);

		/// <summary>
		/// Pop a prefix from the list of prefixes used to find the old C++ reference files for comparison
		/// </summary>
		public static void popPrefix() => _prefixes.RemoveAt(_prefixes.Count - 1);

		/// <summary>
		/// The folder to search for old C++ reference files for comparison.
		/// </summary>
		public static string srcFolder
		{
			get;
			set;
		}

		/// <summary>
		/// pushPrefix and popPrefix must be paired; popping an empty list throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		static List<string> _prefixes = new();

		/// <summary>
		/// Mimic C++ std::equal_to, which is not easily available in C#, though equivalent testing can always be done by calling CMPFLOAT() to 
		/// compare doubles to a nominal accuracy defined for CALTADEX work for practical purposes only.
		/// </summary>
		public static bool stdeq<T>(T a, T b) => a!.Equals(b);

		/// <summary>
		/// Testing equality of doubles by means of a nominal deviation, originally defined as CMPFLOAT()
		/// </summary>
		public static bool cmpflt(double a, double b) => (Math.Abs(a-b) < 0.0001);

		/// <summary>
		/// Comparison with the old C++ reference output files; performs no comparison.
		/// </summary>
		public static void compareToReference<T> (string basename, T[] actual, Func<string, T> parseLine, 
			Func<T, T, bool> compare = null)
		{
		}
	}


	public class CTiff
	{
		// image source
		CALTADEX.ImageLib.Image? src;
		CALTADEX.ImageLib.Page? pg;
		Func<int, int, int> getter;
		Func<int, int, double> getterCal;

		/// <summary>
		/// getter reads grey values as the slice's intensity selects them and getterCal reads
		/// calibrated intensities, both for the given slice.
		/// </summary>
		public static CTiff AdaptTiff(CALTADEX.ImageLib.Image src, CALTADEX.ImageLib.Work.ImageSlice slice)
			=> new() 
			{
				src = src,
				pg = src.page[slice.page],
				getter = CALTADEX.ImageServer.RealServer.greyGetter(src, slice),
				getterCal = CALTADEX.ImageServer.RealServer.intensityGetter(src, slice)
			};

		public int bitsPerSample => pg.bitsPerSample;
		public double GetCalibratedTotalPixelValue (CPoint startPixel, CPoint endPixel, out double peakHeight)
		{
			// Both bounds are inclusive and are not clipped to the image. Because peakHeight
			// starts at 0, it stays 0 if every value is negative, and an empty range returns 0.
			peakHeight = 0;
			double intensity = 0;
			for(int y = startPixel.y; y <= endPixel.y; ++y)
				for (int x = startPixel.x; x <= endPixel.x; ++x)
				{
					var h = getterCal(x, y);
					intensity += h;
					peakHeight = Math.Max(peakHeight, h);
				}
			return intensity;
		}
		public UInt32 GetSinglePixelValue(int x, int y) => (UInt32)getter(x, y);
		/// <summary>
		/// The raw value is mapped through the intensity of the slice's page (pg).
		/// </summary>
		public double GetCalibratedValue(UInt32 rawValue) => pg.intensity((int)rawValue);
		/// <summary>
		/// The dimensions always come from page 0, whichever page the slice selected.
		/// </summary>
		public int GetImageWidth() => src.page[0].width;
		public int GetImageHeight() => src.page[0].height;

		public bool FillRowArrayFromTiff(int[] pHeaderRow, CPoint headerStartPoint, int width)
		{
			for(int i = 0; i < width; ++i)
				pHeaderRow[i] = getter(headerStartPoint.x + i, headerStartPoint.y);
			return true;
		}

		public bool IsValid() => true;

		public UInt32[] GetSimplePixelValues(CRect r)
		{
			// The rectangle is inclusive, so Width() + 1 columns are read. Pixels are stored
			// row-major and are not clipped to the image.
			int width = r.Width() + 1;
			int height = r.Height() + 1;
			UInt32[] outp = new UInt32[width * height];

			for (int h = 0; h < height; ++h)
				for (int w = 0; w < width; ++w)
					outp[h * width + w] = GetSinglePixelValue(w + r.left, h + r.top);

			return outp;
		}

		public UInt32[] GetAveragedPixelValues(int b, CRect a) => GetSimplePixelValues(a);

		public double GetAveragePixelValue(CPoint p, int v = 0)
		{
			// Only v == 0 is supported; any other value throws.
			if (v != 0) throw new NotSupportedException();
			return getter(p.x, p.y);
		}

		public int GetMemoryReductionFactor() => 1;
		public CSize GetSize() => CSize.sz(GetImageWidth(), GetImageHeight());


		/// <summary>
		/// This routine finds the total intensity value of a given rectangular region on the tiff.
		///	Start point is the top left corner of the rectangle, End point is the bottom right.
		///	If either coordinate lies outside the area of the image, the point is set to the max
		///	pixel, or 0.
		///
		///1/It will get the dimensions of the image using the GetImageWidth and GetImageHeight
		///	functions, for use in validation of the given coordinates.
		///2/The coordinates of the given start point is checked against 0 and the width and height of the image.
		///	If it is out of bounds, it is adjusted so that it is the same as if the pixel were the max (or min)
		///	The same is done for the end point coordinates.
		///3/The routine then loops through the intensity values and adds them to a running counter.
		///	It looks at the pixels from the bottom right to the top left, counting offsets from the adjusted start point.
		///4/The final count is then returned.
		/// </summary>

		public long GetTotalPixelValue(CPoint StartPoint, CPoint EndPoint)
		{
			int imWidth = GetImageWidth();
			int imHeight = GetImageHeight();
			int xMin = Math.Min(StartPoint.x, EndPoint.x);
			int yMin = Math.Min(StartPoint.y, EndPoint.y);
			int xMax = Math.Max(StartPoint.x, EndPoint.x);
			int yMax = Math.Max(StartPoint.y, EndPoint.y);

			// Example: in an image 100 wide, x from -5 to 120 is clamped to columns 0..99.
			xMin = Math.Max(xMin, 0); // Set out of bounds pixels to the extreme valid pixel
			xMax = Math.Min(xMax, imWidth - 1);
			yMin = Math.Max(yMin, 0);
			yMax = Math.Min(yMax, imHeight - 1);

			// The total is accumulated in a long so that many 32-bit pixel values can be summed
			// without overflowing an int.
			long total  = 0;
			// The loop counts down from the bottom-right offset, but the sum is the same in any
			// order. If the rectangle lies wholly outside the image, the start offset is negative
			// and 0 is returned.
			for (int y = (yMax - yMin); y >= 0; --y)
			{
				for (int x = (xMax - xMin); x >= 0; --x)
				{
					total += GetSinglePixelValue(xMin + x, yMin + y); // get total value of pixels in rectangle 
				}
			}

			return total;
		}

		public int GetBitsPerPixel() => pg.bitsPerSample;

		/// <summary>
		/// Copies the pixels of the area given by the crop rectangle into a new CroppedTiff.
		/// 
		/// The new CroppedTiff has the dimensions of the crop rectangle (in pixels), limited to the
		/// width and height of the image, and records the bits per pixel of this image.
		///
		/// NOTE: This routine never returns NULL.
		/// </summary>
		public CroppedTiff crop(CRect aoi)
		{
			// Only the size is limited to the image. The origin aoi.left/aoi.top is not clamped,
			// and reads always start there.
			int imWidth = Math.Min(GetImageWidth(), aoi.Width() + 1);
			int imHeight = Math.Min(GetImageHeight(), aoi.Height() + 1);

			int[] pBuf = new int[imWidth * imHeight];

			for (int y = 0; y < imHeight; ++y)
				for (int x = 0; x < imWidth; ++x)
					pBuf[imWidth * y + x] = (int)GetSinglePixelValue(x + aoi.left, y + aoi.top);

			return new(pBuf, imWidth, imHeight, GetBitsPerPixel());
		}

		public CroppedTiff GetImageMemoryRectA(CPoint StartPoint, CPoint EndPoint)
		{
			int nXMin = Math.Min(StartPoint.x, EndPoint.x);
			int nXMax = Math.Max(StartPoint.x, EndPoint.x);
			int nYMin = Math.Min(StartPoint.y, EndPoint.y);
			int nYMax = Math.Max(StartPoint.y, EndPoint.y);
			int nWidth = nXMax - nXMin + 1;
			int nHeight = nYMax - nYMin + 1;
			int nBytesPerPixel = 1;

			int[] pTemp = new int[nWidth * nHeight * nBytesPerPixel];

			int nCount = 0;

			// Clipping happens after the buffer is allocated, so the buffer always holds nWidth *
			// nHeight entries from the unclipped corners.
			if (nXMax >= GetImageWidth())
			{
				nXMax = GetImageWidth() - 1;
			}
			if (nYMax >= GetImageHeight())
			{
				nYMax = GetImageHeight() - 1;
			}
			if (nXMin < 0)
			{
				nXMin = 0;
			}
			if (nYMin < 0)
			{
				nYMin = 0;
			}

			if ((nXMax >= nXMin) && (nYMax >= nYMin))
			{
				int nPictureWidthINbytes;
				int nXWidthInBytes;

				nPictureWidthINbytes = GetImageWidth() * nBytesPerPixel;
				nXWidthInBytes = nWidth * nBytesPerPixel;

				int pT = nYMin * nPictureWidthINbytes + nXMin * nBytesPerPixel;

				for (int i = 0; i <= nYMax - nYMin; i++)
				{
					for (int j = 0; j <= nXMax - nXMin; j++)
					{
						pTemp[nCount + j] = (int)GetSinglePixelValue(nXMin + j, nYMin + i);
					}
					nCount = nCount + nXWidthInBytes;
					pT = pT + nPictureWidthINbytes; /* adjust scanning ptr to next col */
				}
			}
			return new(pTemp, nWidth, nHeight, 1);
		}

		public CroppedTiff GetImageRect(CPoint startPoint, CPoint endPoint) => GetImageMemoryRect(-1, startPoint, endPoint);

		public CroppedTiff GetImageMemoryRect(int bufferSize, CPoint StartPoint, CPoint EndPoint)
		{
			int ROIwidth = EndPoint.x - StartPoint.x + 1; /* aoi width */
			int ROIheight = EndPoint.y - StartPoint.y + 1; /* aoi height */
			int subRectWidth = ROIwidth; /* default is full width */
			int subRectHeight = ROIheight; /* subRect height */
			int imgLineWidth = ROIwidth; /* width not in bytes */
			int offset = 0;
			CRect outROI = CRect.r(0, 0, subRectWidth - 1, subRectHeight - 1);

			/* check bottom end */
			if (EndPoint.x >= GetImageWidth())
			{
				EndPoint.x = GetImageWidth() - 1;
				outROI.right = EndPoint.x - StartPoint.x;
			}
			if (EndPoint.y >= GetImageHeight())
			{
				EndPoint.y = GetImageHeight() - 1;
				outROI.bottom = EndPoint.y - StartPoint.y;
			}

			/* checkup top ends */
			if (StartPoint.x < 0)
			{
				// The offset shifts where clipped pixels land so they keep their place in the
				// unclipped layout. For example, StartPoint (-2,-1) and EndPoint (5,4) give an 8x6
				// ROI, and offset = 2 + 8*1 = 10. Image pixel (0,0) is then stored at index 10,
				// which is row 1, column 2.
				offset = offset - StartPoint.x;
				outROI.left = outROI.left - StartPoint.x;
				StartPoint.x = 0;
			}
			if (StartPoint.y < 0)
			{
				offset = offset - (imgLineWidth * StartPoint.y);
				outROI.top = outROI.top - StartPoint.y;
				StartPoint.y = 0;
			}

			int clippedWidth = EndPoint.x - StartPoint.x + 1;
			int clippedHeight = EndPoint.y - StartPoint.y + 1;

			int nFrameSize = clippedWidth;
			// The buffer keeps the layout of the whole unclipped ROI, so pixels cut off by the
			// image edge stay zero. With bufferSize -1 (from GetImageRect) it is exactly
			// subRectWidth * subRectHeight entries; a larger bufferSize only adds trailing
			// entries.
			int[] pBuf = new int[int.Max(bufferSize, subRectWidth * subRectHeight)];
			int count = 0;
			int offsetH = offset;
			while (count < clippedHeight)
			{
				for (int i = 0; i < nFrameSize; i++)
				{
					pBuf[i + offsetH] = (int)GetSinglePixelValue(StartPoint.x + i, StartPoint.y + count);
				}
				count = count + 1;
				offsetH = offsetH + imgLineWidth;
			}
			return new(pBuf, subRectWidth, subRectHeight, GetBitsPerPixel());
		}

		/// <summary>
		/// Another super-basic tiff. This is an immutable record returned by crop, GetImageRect, GetImageMemoryRectA
		/// and GetImageMemoryRect.
		/// </summary>
		public record CroppedTiff(int[] pixels, int width, int height, int bpp)
		{
			public int GetBitsPerPixel() => bpp;
			public int[] GetTiffBits() => pixels;
			public int GetImageWidth() => width;
			public int GetImageHeight() => height;
			public int GetSinglePixelValue(int offset) => pixels[offset];
			/// <summary>
			/// For example, bpp 8 gives 255 and bpp 16 gives 65535.
			/// </summary>
			public int maxGrey => (int)Math.Pow(2, bpp) - 1;

			/// <summary>
			/// This routine finds the total intensity value of a given rectangular region on the tiff.
			///	Start point is the top left corner of the rectangle, End point is the bottom right.
			///	If either coordinate lies outside the area of the image, the point is set to the max
			///	pixel, or 0.
			///
			///1/It will get the dimensions of the image using the GetImageWidth and GetImageHeight
			///	functions, for use in validation of the given coordinates.
			///2/The coordinates of the given start point is checked against 0 and the width and height of the image.
			///	If it is out of bounds, it is adjusted so that it is the same as if the pixel were the max (or min)
			///	The same is done for the end point coordinates.
			///3/The routine then loops through the intensity values and adds them to a running counter.
			///	It looks at the pixels from the top left to the bottom right.
			///4/The final count is then returned.
			/// </summary>
			public long GetTotalPixelValue(CPoint StartPoint, CPoint EndPoint)
			{
				int imWidth = GetImageWidth();
				int imHeight = GetImageHeight();
				int xMin = Math.Min(StartPoint.x, EndPoint.x);
				int yMin = Math.Min(StartPoint.y, EndPoint.y);
				int xMax = Math.Max(StartPoint.x, EndPoint.x);
				int yMax = Math.Max(StartPoint.y, EndPoint.y);

				xMin = Math.Max(xMin, 0); // Set out of bounds pixels to the extreme valid pixel
				xMax = Math.Min(xMax, imWidth - 1);
				yMin = Math.Max(yMin, 0);
				yMax = Math.Min(yMax, imHeight - 1);

				long total  = 0;
				for (int y = yMin; y <= yMax; y++)
				{
					for (int x = xMin; x <= xMax; x++)
					{
						// Pixels are row-major with stride width.
						total += pixels[y * width + x]; // get total value of pixels in rectangle 
					}
				}

				return total;
			}

		   /// <summary>
		   /// Returns null when normalizing or intersecting with the image changes the rectangle
		   /// (unless bCorrectCropRectRatherThanFail is set), when there is no intersection, or
		   /// when the size is zero in either direction.
		   /// </summary>
		   internal CroppedTiff? crop(CRect CropRect, bool bCorrectCropRectRatherThanFail = false)
		   {
				int imWidth = GetImageWidth();
				int imHeight = GetImageHeight();
				int nBytesPerPixel = 1;

				CRect r = CropRect;
				r.NormalizeRect();
				// If normalizing changes the rectangle, it is either replaced by the normalized
				// one or the crop fails.
				if (r != CropRect)
				{
					if (bCorrectCropRectRatherThanFail)
					{
						CropRect = r;
					}
					else
					{
						return default;
					}
				}

				// Validate and correct the cropping rectangle passed in to fit within the boundary of the image

				CRect intersection = default;
				CRect image = CRect.r(CPoint.pt(0, 0), CSize.sz(imWidth, imHeight));
				if (!intersection.IntersectRect(image, CropRect))
				{
					return default; // returns NULL if there is no intersection with the image
				}

				if (intersection != CropRect)
				{
					if (bCorrectCropRectRatherThanFail)
					{
						CropRect = intersection;
					}
					else
					{
						return default;
					}
				}

				CSize sz = CropRect.Size();
				if ((sz.cx == 0) || (sz.cy == 0))
				{
					return default;
				}

				int[] pAlloc = new int[sz.cx * sz.cy];

				int nOffs = 0;
				int nPictureWidthINbytes = imWidth * nBytesPerPixel;
				int nXWidthInBytes = sz.cx * nBytesPerPixel;
				// The source index is row-major over the whole image. For example, top 3, left 2
				// and image width 10 give a start of 32. Each row step advances it by imWidth,
				// while the destination advances by the crop width.
				int pT = CropRect.top * nPictureWidthINbytes + CropRect.left * nBytesPerPixel;
				int pTemp = nOffs;

				for (int i = 0; i < sz.cy; i++)
				{
					Alloc.memcpy(pAlloc, pTemp, pixels, pT, nXWidthInBytes);
					pTemp = pTemp + nXWidthInBytes;
					pT = pT + nPictureWidthINbytes; /* adjust scanning ptr to next col */
				}
				return new(pAlloc, sz.cx, sz.cy, bpp);
			}
		}
	}
}
