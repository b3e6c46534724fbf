/*
 * Measures image intensity through a list of slices, each naming a page, a pixel-reading method
 * and a coordinate transform, for point probes and for shapes. measure validates the shapes,
 * rasterizes them once, then for each slice fills raw values in a parallel pass over shapes. A
 * second, sequential pass derives backgrounds, because shape-based backgrounds read the area
 * statistics of other shapes that the first pass produced. Each profile background helper writes
 * LineMeasurement.bg with one entry per profile point, and measure then subtracts it to give
 * profile and volume.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Numerics;
using System.Xml;
using System.Threading.Tasks;
using CALTADEX.f;

namespace CALTADEX.ImageLib.Work;
public static class Measure
{
	/// <summary>
	/// Measure intensity at a specific location within an image, using
	/// a number of image slices. The image pixel boundary used is the
	/// slices' intersection region.
	/// </summary>
	/// <param name="image"></param>
	/// <param name="slices"></param>
	/// <param name="x"></param>
	/// <param name="y"></param>
	/// <returns></returns>
	public static double[] intensity(Image image, ImageSlice[] slices, int x, int y) =>
		slices.Select(
			s =>
			{
				// Each slice yields one value, so the returned array lines up index by index with
				// slices.
				var page = image.page[s.page];

				var interp = PixelInterp.pixelInterpNamed(s.intensity, page.greyUpperBound);
				// The point is mapped from shape coordinates into the page's pixel space before it
				// is read; a point that lands outside the page gives 0.
				var p2 = System.Numerics.Vector2.Transform(new Vector2(x, y), ImageSliceTransform.matrix(page.width, page.height, s.xf));
				if (page.isOob(p2))
					return 0;

				return page.intensity(interp(page, (int)p2.X, (int)p2.Y));

			}
		).ToArray();

	/// <summary>
	/// A point set counts as vertical when every x lies within 0.01 of the first point's x.
	/// </summary>
	static bool pointsRepresentVerticalLine(Vec2[] points) =>
		points.Any(p => Math.Abs(p.x - points[0].x) > 0.01) == false;

	static bool pointsRepresentHorizontalLine(Vec2[] points) =>
		points.Any(p => Math.Abs(p.y - points[0].y) > 0.01) == false;

	static bool isProfileKind(string kind) =>
		kind == "line" || kind == "curve";

	public static object[][] measure(Image image, ImageSlice[] slices, MeasureShape[] shapes)
	{
		ArgumentNullException.ThrowIfNull(slices, "slices");

		for (var i = 0; i < shapes.Length; ++i)
		{
			// Widths of 1 and 2 take the single-pixel path, and odd widths centre on the path
			// pixel; a width such as 4 has no centre column and is rejected.
			if (isProfileKind(shapes[i].kind) && shapes[i].curveWidth > 2 && (shapes[i].curveWidth % 2) == 0)
				throw new NotSupportedException("Line width MUST be odd for shape "+i);
		}

		// pages[i] is the page that slices[i] refers to.
		var pages = slices.Select(s => image.page[s.page]).ToArray();
		var results = new object[slices.Length][];
		// Precompute shape rasters
		//
		var rasterized = shapes.AsParallel().AsOrdered().Select(
			s =>
			{
				// Vertical is tested before horizontal, so a single point, which passes both
				// tests, is rasterized as a vertical line.
				if ((s.kind == "line" || s.kind == "curve") && pointsRepresentVerticalLine(s.points))
					return ShapeGeometry.rasterizeVerticalLine(s);
				if ((s.kind == "line" || s.kind == "curve") && pointsRepresentHorizontalLine(s.points))
					return ShapeGeometry.rasterizeHorizontalLine(s);
				if (isProfileKind(s.kind))
					return ShapeGeometry.rasterizeCurve(s);

				// Non-profile shapes get default here; rasterized[j] is only read for line and
				// curve shapes.
				return default;
			}
		).ToArray();

		// Precompute shape geometry
		var shapeGeometry = shapes.Select(
			s => isProfileKind(s.kind) 
				? null 
				: ShapeGeometry.rasterizeShape(s)
		).ToArray();

		//  Prepare result structures.
		//
		for (int si = 0; si < slices.Length; ++si)
		{
			// results[slice][shape] holds one object per shape: a LineMeasurement with arrays
			// sized to the rasterized path, a GridMeasurement, or an AreaMeasurement.
			results[si] = shapes.Select((s,j) => isProfileKind(s.kind) ? 
				new LineMeasurement
				{
					shapeRef = j,
					length = rasterized[j].points.Length,
					profileRaw = new double[rasterized[j].points.Length],
					profile = new double[rasterized[j].points.Length],
					volume = new double[rasterized[j].points.Length],
					volumeRaw = new double[rasterized[j].points.Length],
					oob = new short[rasterized[j].points.Length],
					width = shapes[j].curveWidth,
					curvePath = rasterized[j].points,
					curveBounds = rasterized[j].bounds
				} :
				s.kind == "grid" ? (object)new GridMeasurement()
				: new AreaMeasurement { shapeRef = j }
			).ToArray();
		}

		var imageBounds = new Recti(0, 0, pages[0].width, pages[0].height);

		// Measure for each slice
		//
		for (var slicei = 0; slicei < slices.Length; ++slicei)
		{
			var page = pages[slicei];
			var slice = slices[slicei];
			// pixel reads a raw value at page coordinates, and page.intensity converts that raw
			// value into the intensity used in every statistic.
			var pixel = PixelInterp.pixelInterpNamed(slice.intensity, page.greyUpperBound);
			double intensity_x_y(int x, int y)
				=> page.intensity(a_intensity_x_y(x, y));

			// m maps shape coordinates onto this slice's page, so every pixel read below goes
			// through a_intensity_x_y.
			var m = ImageSliceTransform.matrix(page.width, page.height, slice.xf);

			// Measure slice
			var pageResults = results[slicei];
			//  "a_intensity_x_y" for "access intensity at x, y"
			int a_intensity_x_y(int x, int y)
			{
				var p2 = System.Numerics.Vector2.Transform(new Vector2(x, y), m);
				return page.isOob(p2) 
					? 0
					: pixel(page, (int)p2.X, (int)p2.Y);
			}

			// Background checks
			if (shapes.Any(s => s.backgrounds == null && s.background == null) ||
				shapes.Any(s => (s.backgrounds?.Length ?? slices.Length) != slices.Length))
				throw new NotSupportedException("Background rejected - specify either a single background, or exactly as many as there are slices in the backgrounds field");

			// Get shapes oriented by slice
			var bgProps = shapes.Select(s => s.backgrounds ?? slices.Select(_ => s.background).ToArray()).ToArray();

			Parallel.For(0, shapes.Length, shapeIndex =>
			{
				var shape = shapes[shapeIndex];
				RasterizedLine rasterLine = rasterized[shapeIndex];
				var geometry = shapeGeometry[shapeIndex];

				// Area is easy
				if (pageResults[shapeIndex] is AreaMeasurement aresult)
				{
					// Sentinels that the first in-bounds pixel replaces; if every pixel is out of
					// bounds, they stay as set here.
					aresult.min = double.MaxValue;
					aresult.max = double.MinValue;
					List<double> vals = [];
					geometry.iterateInterior((x, y) =>
					{
						// oob marks an INCOMPLETE area - avoid stats
						if (page.isOob(x, y))
						{
							aresult.oob = true;
							return;
						}
						var valx = a_intensity_x_y(x, y);
						var val = page.intensity(valx);
						++aresult.area;
						aresult.volumeRaw += val;
						aresult.max = Math.Max(aresult.max, val);
						aresult.min = Math.Min(aresult.min, val);
						vals.Add(val);
					});

					// mode stats
					vals.Sort();
					if (vals.Count > 0)
					{
						if (vals.Count == 1)
							aresult.mean = aresult.median = aresult.mode = vals[0];
						else
						{
							// For an even count the median averages the two middle values, e.g.
							// [1,2,3,4] gives (3+2)/2 = 2.5.
							aresult.median = vals[vals.Count / 2];
							if ((vals.Count % 2) == 0)
								aresult.median = (aresult.median + vals[(vals.Count / 2) - 1]) / 2;

							// GroupBy keeps first-seen order and the sort is stable, so on a tie
							// the mode is the smallest tied value, since vals is sorted.
							var sorted_freq = vals.GroupBy(n => n).OrderByDescending(g => g.Count());
							aresult.mode = sorted_freq.ElementAt(0).First();

							// mean stats
							aresult.mean = vals.Average();
							// Sample variance divides by n-1; a single pixel is handled above to
							// avoid dividing by zero.
							var stddev = vals.Select(n => (n - aresult.mean) * (n - aresult.mean)).Sum() / (vals.Count - 1);
							aresult.stddev = Math.Sqrt(stddev);
						}
					}
				}

				// profile needs raster data
				if (pageResults[shapeIndex] is LineMeasurement lineResult)
				{
					// For width 5, halfWidth is 2 and the cross-section spans x-2 through x+2 on
					// the path pixel's row.
					var halfWidth = (shape.curveWidth - 1) / 2;
					// edgeMin exists only for wide lines; the profile-edge background reads it.
					if (shape.curveWidth >= 3)
						lineResult.edgeMin = new double[lineResult.profile.Length];

					for (var pointNo = 0; pointNo < rasterLine.points.Length; ++pointNo)
					{
						var y = rasterLine.points[pointNo].y;
						var x = rasterLine.points[pointNo].x;
						int successful = 0;
						if (shape.curveWidth < 3)
						{
							// Single pixel
							if (page.isOob(x, y))
							{
								lineResult.oob[pointNo] = 1;
								lineResult.profileRaw[pointNo] = 0;
								lineResult.volumeRaw[pointNo] = 0;
							}
							else
							{
								// Set with unbounded iteration
								var val = intensity_x_y(x, y);
								lineResult.oob[pointNo] = 0;
								lineResult.profileRaw[pointNo] = val;
								lineResult.volumeRaw[pointNo] = val;
							}
						}
						else
						{
							// Sum with bounds iteration
							var xs = x - halfWidth;
							var xe = x + halfWidth;

							for (var xi = xs; xi <= xe; ++xi)
							{
								if (page.isOob(xi, y))
								{
									lineResult.oob[pointNo] = 1;// Not setting `successful`
									continue;
								}

								var val = intensity_x_y(xi, y);

								lineResult.profileRaw[pointNo] += val;
								lineResult.volumeRaw[pointNo] += val;
								// edgeMin holds the lowest intensity in the cross-section, and the
								// first column resets it.
								lineResult.edgeMin[pointNo] = 
									(xi == xs) ? 
									val : 
									Math.Min(lineResult.edgeMin[pointNo], val);

								++successful;
							}
						}

						// The sum is divided by the full width even when some columns were out of
						// bounds, e.g. width 5 with 3 in-bounds values of 10 gives 30/5 = 6.
						if (shape.curveWidth > 2 && successful > 0)
							lineResult.profileRaw[pointNo] /= shape.curveWidth;
					}
				}
			});

			// Calc background and profiles
			//
			Parallel.For(0, shapes.Length, new ParallelOptions { MaxDegreeOfParallelism = 1 }, shapeIndex =>
			{
				if (pageResults[shapeIndex] is LineMeasurement result)
				{
					// calculateProfileBackground must run first, since the subtraction below and
					// the volume loop both read result.bg.
					calculateProfileBackground(result, bgProps[shapeIndex][slicei], getShapeBackground(shapeIndex));
					for (var pointNo = 0; pointNo < result.profileRaw.Length; ++pointNo)
						result.profile[pointNo] = result.profileRaw[pointNo] - result.bg[pointNo];

					var shape = shapes[shapeIndex];
					var rasterLine = rasterized[shapeIndex];
					var width = shape.curveWidth;
					var halfWidth = (width - 1) / 2;
					if (shape.curveWidth < 3)
					{
						// Single pixel
						for (var pointNo = 0; pointNo < rasterLine.points.Length; ++pointNo)
							result.volume[pointNo] = result.profileRaw[pointNo] - result.bg[pointNo];
					}
					else
					{
						// Sum with bounds iteration
						for (var pointNo = 0; pointNo < rasterLine.points.Length; ++pointNo)
						{
							var y = rasterLine.points[pointNo].y;
							var xs = rasterLine.points[pointNo].x - halfWidth;
							// Volume subtracts the background from each pixel of the
							// cross-section, e.g. width 3, bg 10 and pixels 12, 15, 11 give 2+5+1
							// = 8.
							for (var i = 0; i < width; ++i)
							{
								var x = xs + i;
								var val = intensity_x_y(x, y);
								if (!Double.IsNaN(val))
									result.volume[pointNo] += val - result.bg[pointNo];
							}
						}
					}

					// Max and sum
					//
					result.bgMax = result.bg.Max();
					result.bgSum = result.bg.Sum();

					result.volumeMax = result.volume.Max();
					result.volumeSum = result.volume.Sum();
					result.volumeRawMax = result.volumeRaw.Max();
					result.volumeRawSum = result.volumeRaw.Sum();

					result.profileMax = result.profile.Max();
					result.profileSum = result.profile.Sum();
					result.profileRawMax = result.profileRaw.Max();
					result.profileRawSum = result.profileRaw.Sum();
				}
				else if (pageResults[shapeIndex] is AreaMeasurement aresult)
				{
					var geometry = shapeGeometry[shapeIndex];

					var method = bgProps[shapeIndex][slicei].backgroundMethod;
					var constantValue = bgProps[shapeIndex][slicei].constantValue;
					var s = bgProps[shapeIndex][slicei];
					var margin = s.nonSpotMargin;

					// Each method name yields a background level per pixel; an unknown name gives
					// 0.
					aresult.backgroundLevel = method switch
					{
						"surface-min" => aresult.min,
						"edge-average" => getBackgroundEdgeAverage(geometry),
						"constant-value" => XmlConvert.ToDouble(constantValue),
						"shape-min" => getShapeBackground(shapeIndex),
						"shape-max" => getShapeBackground(shapeIndex),
						"shape-med" => getShapeBackground(shapeIndex),
						"shape-mean" => getShapeBackground(shapeIndex),
						"non-spot" => getNonSpotBackground(geometry, margin),
						_ => 0,
					};

					// The level is per pixel, so it is scaled by the pixel count before it is
					// subtracted from the summed volume.
					aresult.background = aresult.backgroundLevel * aresult.area;
					aresult.volume = aresult.volumeRaw - aresult.background;
				}
			});

			// Get background from a surface described by "non-overlapping" with the shape
			//
			double getNonSpotBackground(ShapeGeometry geometry, int margin)
			{
				// The shape's bounding box is grown by margin on each side and the whole rectangle
				// is scanned.
				var inflated = Recti.inflate(geometry.bounds, margin, margin);
				var frame = ShapeGeometry.rectBody(left: inflated.left, right: inflated.right, top: inflated.top, bottom: inflated.bottom);

				var dict = new Dictionary<int, int> { };
				frame(
					(x, y) =>
					{
						var v = a_intensity_x_y(x, y);
						// This builds a histogram of raw values over the rectangle; the interior
						// pass below removes the shape's own pixels, leaving counts for the
						// surrounding ring.
						dict[v] = ma(dict, v, 0) + 1;
					}
				);

				geometry.iterateInterior((x, y) =>
				{
					var v = a_intensity_x_y(x, y);
					if (dict.TryGetValue(v, out var currv))
						dict[v] = currv - 1;
				});

				// The most frequent remaining raw value wins; the first key reaching the top count
				// is kept, and if no count is positive the raw value 0 is used.
				var max = 0;
				var argmax = 0;
				foreach (var kvp in dict)
				{
					if (kvp.Value > max)
					{
						max = kvp.Value;
						argmax = kvp.Key;
					}
				}

				return page.intensity(argmax);
			}

			// Get the value in the slice's shapes
			//
			double getShapeBackground(int shape) =>
				(
				bgProps[shape][slicei].backgroundShape.Length == 0) ? 0 :
				bgProps[shape][slicei].backgroundShape.Select(
					bs => pageResults[bs] is AreaMeasurement area 
					? bgProps[shape][slicei].backgroundMethod switch
					{
						"shape-min" => area.min,
						"shape-max" => area.max,
						"shape-med" => area.median,
						"shape-mean" => area.mean,
						_ => 0
					}
					: 0
				).Aggregate((a, b) => a + b)
				/ Math.Max(1, bgProps[shape][slicei].backgroundShape.Length);

			double getBackgroundEdgeAverage(ShapeGeometry geometry)
			{
				var bg = 0.0;
				var bgn = 0;
				geometry.iterateEdge(
					(x, y) =>
					{
						var val = a_intensity_x_y(x, y);
						// Only non-negative raw values count toward the edge average; with none,
						// the background is 0.
						if (val >= 0)
						{
							++bgn;
							bg += page.intensity(val);
						}
					}
				);

				if (bgn > 0)
					bg /= bgn;

				return bg;
			}
		}

		return results;
	}

	// get value or default
	internal static U ma<T,U>(Dictionary<T, U> d, T k, U def) =>
		d.TryGetValue(k, out var result) ? result : def;

	/// <summary>
	/// Fills r.bg with one baseline value per profile point for the given method; shapebg is used
	/// only by the "shape-" methods.
	/// </summary>
	static void calculateProfileBackground(LineMeasurement r, BackgroundProps measure, double shapebg)
	{
		// An empty profile gets empty bg, profile and volume arrays, and no method runs.
		if (r.profileRaw.Length < 1)
		{
			r.bg = [];
			r.profile = [];
			r.volume = [];
			return;
		}

		if (measure.backgroundMethod.StartsWith("shape-"))
		{
			subtractConstantValue(r, shapebg);
			return;
		}

		switch (measure.backgroundMethod)
		{
			case "rolling-ball":
				// backgroundRadius is a percentage of profile length, e.g. 10 on a 200-point
				// profile gives a radius of 20.
				rollingBall(r, 
					measure.backgroundRadius == 0 ? 
						0 : 
						(int)(r.profileRaw.Length * (measure.backgroundRadius/100.0)));
				break;
			case "rubber-band":
				rubberBandBackground(r);
				break;
			case "constant-value":
				subtractConstantValue(r, 
					measure.constantValue == "profile-minimum" ?
						r.profileRaw.Min() : 
						XmlConvert.ToDouble(measure.constantValue));
				break;
			case "profile-edge":
				// laneEdgeSmoothing is also a percentage, e.g. 5 on 120 points gives a smoothing
				// radius of Math.Round(6) = 6.
				profileEdgeBackground(r, (int) Math.Round((measure.laneEdgeSmoothing / 100.0) * r.profile.Length));
				break;
			case "fiat":
				manualBackground(r, measure.manualPoints);
				break;
			default:
				subtractConstantValue(r, 0);
				break;
		}
	}

	static void subtractConstantValue(LineMeasurement s, double v) =>
		s.bg = s.profileRaw.Select(_ => v).ToArray();

	static void rollingBall(LineMeasurement s, int radius)
	{
		// Floats are sloppy
		bool FLOATS_EQUAL(double bi, double br) => 
			Math.Abs(bi - br) < 0.00001;

		// Minimum radius to do any work at all is 1,
		// or return the provided profile.
		if (radius < 1)
		{
			s.bg = new double[s.profileRaw.Length];
			return;
		}

		double m_SlopeCorrection;
		int m_XMax;
		double[] m_Values;
		double[] m_Ball;
		int m_Radius;

		var vals = s.profileRaw;

		// the slope of the lower bound of the rolling ball of radius 'm_Radius'
		// is required for the following function 'WindowMinimum'
		var slope = 0.0;
		// The steepest slope over a 4-point span sets the ball's height, so steeper profiles get a
		// taller ball.
		for (int x = 2; x < vals.Length - 2; x++)
			slope = Math.Max(slope, Math.Abs((vals[x + 2] - vals[x - 2]) / 4));
		m_SlopeCorrection = slope / 6;

		m_XMax = vals.Length;
		m_Values = vals;

		// the lower bound of the rolling ball of radius 'm_Radius' is computed
		double[] result = new double[vals.Length];

		// first, the center of the circle with radius 'm_Radius' is constrained by points 'radius' to the left
		// and right of point x1
		m_Radius = radius;
		m_Ball = new double[m_Radius + 1];

		for (int pos = 0; pos <= m_Radius; pos++)
			m_Ball[m_Radius - pos] = Math.Sqrt(m_Radius * m_Radius - (m_Radius - pos) * (m_Radius - pos)) * m_SlopeCorrection;

		for (int x = 0; x < m_XMax; x++)
		{
			var min = 999999.9;
			var xMax = Math.Min(m_XMax - 1, x + m_Radius);
			// The ball centred at x is lowered until it touches the profile; the second loop
			// keeps, for each point, the highest ball surface covering it, which gives the lower
			// envelope.
			for (int z = Math.Max(0, x - m_Radius); z <= xMax; z++)
			{
				min = Math.Min(min, m_Values[z] - m_Ball[Math.Abs(x - z)]);
			}
			for (int z = Math.Max(0, x - m_Radius); z <= xMax; z++)
			{
				result[z] = Math.Max(result[z], min + m_Ball[Math.Abs(x - z)]);
			}
		}

		// clip the baseline so that it doesn't reach above the smoothed spectrum
		for (int n1 = 0; n1 < m_XMax; n1++)
		{
			if (result[n1] > m_Values[n1])
				result[n1] = m_Values[n1];
		}

		// remove lane edge artifacts from the computed baseline
		int start = -1;
		// Between consecutive points where the baseline touches the profile, the baseline is
		// replaced by a straight line between the profile values there, clamped so it stays at or
		// below the profile.
		for (int rbIndex = 0; rbIndex < m_XMax; rbIndex++)
		{
			if (FLOATS_EQUAL(result[rbIndex], m_Values[rbIndex]))
			{
				if (start == -1)
				{
					start = rbIndex;
				}
				else
				{
					var end = rbIndex;
					var startValue = m_Values[start];
					var endValue = m_Values[end];
					double slopeFix = (endValue - startValue) / (end - start);
					double constantFix = endValue - slopeFix * end;
					for (int pos = start; pos < end; pos++)
					{
						var valuesPos = m_Values[pos];
						result[pos] = (slopeFix * pos) + constantFix;
						if (result[pos] > valuesPos)
							result[pos] = valuesPos;
					}
					start = end;
				}
			}
		}

		s.bg = result;
	}

	/// <summary>
	/// Moving average over a window of radius smoothingRadius, shrunk at the ends, e.g. radius 1 at
	/// index 0 averages input[0] and input[1].
	/// </summary>
	static double[] smoothArray(double[] input, int smoothingRadius)
	{
		var results = new double[input.Length];
		for (var i = 0; i < input.Length; ++i)
		{
			var start = Math.Max(0, i - smoothingRadius);
			var end = Math.Min(input.Length - 1, i + smoothingRadius);
			var sum = 0.0;

			for (int j = start; j <= end; ++j)
				sum += input[j];

			results[i] = sum / (end - start + 1);
		}

		return results;
	}

	//"manual": Take background from manual data points - after manualBgData_
	static void manualBackground(LineMeasurement s, Vec2[] points)
	{
		// When no data-points are specified, it is implied that the baseline is equal to zero.
		if (points.Length < 1)
		{
			s.bg = s.profileRaw.Select(_ => 0.0).ToArray();
			return;
		}
		if (points.Length == 1)
		{
			// A single point gives a flat baseline at its y, capped by the profile.
			s.bg = s.profileRaw.Select(r => Math.Min(r, points[0].y)).ToArray();
			return;
		}
		// As with working with the track-above method, the user supplies data-points
		// rather than fitted parameters.
		Array.Sort(points, (Vec2 a, Vec2 b) => Math.Sign(a.x - b.x));

		// doublelinear interpolation points. The current, non-clamped version of doublelinear interpolation:
		var pointIndex = 0;
		var manual = s.profileRaw.Select(
			(_, i) =>
			{
				// i only increases, so pointIndex only moves forward; e.g. points (0,10),(10,20)
				// at i=5 give pointIndex 1, t = 0.5 and a value of 15.
				while (pointIndex < points.Length && i >= points[pointIndex].x)
					++pointIndex;

				// Before the first point and after the last point, the baseline holds that end
				// point's y.
				if (pointIndex == 0)
					return points[0].y;
				else if (pointIndex == points.Length)
					return points[^1].y;
				else
				{
					var xleft = points[pointIndex - 1];
					var xright = points[pointIndex];
					var t = (i - xleft.x) / (xright.x - xleft.x);

					return (xleft.y + (xright.y - xleft.y) * t);
				}
			}
		);
		// Clamp it so that it doesn't reach above the smoothed spectrum.
		s.bg = manual.Select((v, i) => Math.Min(s.profileRaw[i], v)).ToArray();
	}

	static void profileEdgeBackground(LineMeasurement s, int radius)
	{
		// Each point averages edgeMin over a 5-wide window from i-2, shortened at the start: i=0
		// averages indices 0 to 2 and i=1 averages 0 to 3.
		var result = s.edgeMin.Select(
			(_, i) =>
			{
				var start = Math.Max(0, i - 2);

				return s.edgeMin.Skip(start).Take(5 + Math.Min(0, i - 2)).Average();
			}
		).ToArray();

		if (radius > 0)
            result = smoothArray(result, radius);

		s.bg = result;
	}

	/// <summary>
	/// The rubber band is stretched from each end of the profile toward the global minimum, and the
	/// left and right halves are built separately as straight segments.
	/// </summary>
	static void rubberBandBackground(LineMeasurement s)
	{
		var vals = s.profileRaw;
		var count = vals.Length;

		var min = Double.MaxValue;
		var min_i = -1;

		// min_i is the first index of the lowest value; the left walk stops there and the right
		// walk ends there.
		for (int i = 0; i < count; ++i)
		{
			if (vals[i] < min)
			{
				min = vals[i];
				min_i = i;
			}
		}

		s.bg = new double[count];

		var firstslope = 0.0;
		var rbval = vals[0];
		var rbindex = 0L;
		var full = false;

		// Moving right, slope_i is the slope from point i to the minimum; once it has fallen below
		// the anchor-to-minimum slope and then rises again, the previous point becomes a new
		// anchor and the segment from the old anchor is drawn.
		for (int i = 1; i < min_i + 1; ++i)
		{
			var val = vals[i];

			// At the minimum, the last segment from the current anchor to the minimum is filled,
			// including both ends.
			if (min_i == i)
			{
				var slope = (rbval - val) / (rbindex - i);
				var cons = rbval - slope * rbindex;
				for (long j = rbindex; j < i + 1; j++)
					s.bg[j] = slope * j + cons;
				break;
			}

			var min_to_first = (rbval - min) / (min_i - rbindex);
			if (i == 1) firstslope = min_to_first;
			var slope_i = (val - min) / (min_i - i);

			if (min_to_first > slope_i) full = true;

			if (slope_i > firstslope & full)
			{
				var localmin = vals[i - 1];
				var slope = (rbval - localmin) / (rbindex - i + 1);
				var cons = rbval - slope * rbindex;

				for (long j = rbindex; j < i - 1; j++)
					s.bg[j] = slope * j + cons;

				rbindex = i - 1;
				rbval = localmin;
				full = false;
			}

			firstslope = slope_i;
		}

		// The right half repeats the same walk leftward from the last point to the minimum.
		rbval = vals[count - 1];
		rbindex = count - 1;
		full = false;
		for (int i = count - 2; i > min_i - 1; --i)
		{
			var val = vals[i];
			if (min_i == i)
			{
				var slope = (rbval - val) / (rbindex - i);
				var cons = rbval - slope * rbindex;
				for (long j = rbindex; j > i - 1; j--)
					s.bg[j] = slope * j + cons;
				return;
			}

			var min_to_first = (rbval - min) / (rbindex - min_i);
			if (i == count - 2) firstslope = min_to_first;
			var slope_i = (val - min) / (i - min_i);

			if (min_to_first > slope_i) full = true;

			if (slope_i > firstslope && full)
			{
				double localmin = vals[i + 1];
				var slope = (rbval - localmin) / (rbindex - i - 1);
				var cons = rbval - slope * rbindex;

				for (long j = rbindex; j > i + 1; j--)
					s.bg[j] = slope * j + cons;

				rbindex = i + 1;
				rbval = localmin;
				full = false;
			}

			firstslope = slope_i;
		}
	}
}
