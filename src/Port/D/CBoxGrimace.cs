/*
 * Models an editable curve as an ordered list of drag handles plus a dense points array holding
 * one sampled point per integer x between the first and last handle. Editing methods capture, add,
 * move, reset or delete handles, and each change ends with CalculateSplinePoints, which rebuilds
 * points from the handle coordinates through CSpline. Neighbouring instances are passed in to
 * clamp edits so curves keep a gap of 10 (FindLimits, CheckSplinesDoNotOverlap) and to place lanes
 * between two curves. The captured handle is shared state: IsHandleCloseEnough or AddHandle sets
 * it, and the move, limit and reset methods act on it.
 */
using System;

namespace CALTADEX.Port.D;

internal class CBoxGrimace {
	/// <summary>
	/// Ordered head to tail by x; the head and tail are the two end handles made by the
	/// constructor, and AddHandle inserts interior handles in x order.
	/// </summary>
	protected CList<CDrawingHandle> handle_list = new();
	/// <summary>
	/// Lookups such as GetLaneIntercept and FindPointOnGrimace index this as x - points[0].x, so
	/// they rely on it holding one entry per consecutive x.
	/// </summary>
	protected CPoint[]              points;
	protected int                   no_of_points;
	/// <summary>
	/// Handle being dragged, or null. IsHandleCloseEnough (with b_set_captured) and AddHandle set
	/// it; the copy constructor and CopyHandles clear it.
	/// </summary>
	protected CDrawingHandle        p_captured_handle;

	public void ClearCapturedHandle() { p_captured_handle = null; }

	public int GetNoHandles() { return handle_list.GetCount(); }

	/// <summary>
	/// Both end accessors need a non-empty points array; the parameterless constructor leaves it
	/// null.
	/// </summary>
	public CPoint GetStartPoint() { return points[0]; }

	public CPoint GetEndPoint() { return points[no_of_points - 1]; }

	public CBoxGrimace() {
		points        = null;
		no_of_points  = 0;
	}

	/// <summary>
	/// Builds a straight line with y passed before x. Example: start (x 0, y 10) and end (x 4, y
	/// 30) give slope (10-30)/(0-4) = 5 and intercept 10, so points y = 10, 15, 20, 25, 30. Expects
	/// end_x_position &gt;= start_x_position, otherwise the point count is zero or negative.
	/// </summary>
	public CBoxGrimace(int  start_y_position,
	                   int  end_y_position,
	                   int  start_x_position,
	                   int  end_x_position) {
		double        slope;
		double        intercept;
		CDrawingHandle p_handle;

		// Equal x values use a divisor of 1 in place of zero; the line then has a single point.
		if (start_x_position == end_x_position)
			slope = (start_y_position - end_y_position) / 1.0;
		else
			slope = (start_y_position - end_y_position) / (double) (start_x_position - end_x_position);

		intercept = start_y_position - (slope * start_x_position);

		no_of_points = end_x_position - start_x_position + 1;

		points = new CPoint[no_of_points];

		for (int i = 0; i < no_of_points; i++) {
			// The cast truncates toward zero, so fractional y values lose their fraction.
			points[i].y = (int) (slope * (start_x_position + i) + intercept);
			points[i].x = start_x_position + i;
		}

		// Added head then tail, so the head is always the start handle and the tail the end
		// handle.
		p_handle = new CDrawingHandle(start_x_position, start_y_position, true, false);

		handle_list.AddTail(p_handle);

		p_handle = new CDrawingHandle(end_x_position, end_y_position, true, false);

		handle_list.AddTail(p_handle);

		p_captured_handle = null;
	}

	/// <summary>
	/// Copies points element by element and every handle through the CDrawingHandle copy
	/// constructor; the capture is not carried over.
	/// </summary>
	public CBoxGrimace(CBoxGrimace p_original_box_grimace) {
		CDrawingHandle            p_handle;
		POSITION<CDrawingHandle>  pos;

		no_of_points = p_original_box_grimace.no_of_points;

		points = new CPoint[no_of_points];

		for (int i = 0; i < no_of_points; i++) {
			points[i].y = p_original_box_grimace.points[i].y;
			points[i].x = p_original_box_grimace.points[i].x;
		}

		pos = p_original_box_grimace.handle_list.GetHeadPosition();
		while (pos is not null) {
			p_handle = new CDrawingHandle(p_original_box_grimace.handle_list.GetNext(ref pos));
			handle_list.AddTail(p_handle);
		}
		p_captured_handle = null;
	}

	/// <summary>
	/// Finds the handle nearest the mouse that is closer than min_dist, considering only corner
	/// handles when bCorner is set. min_dist is in/out, so callers can pass it through several
	/// instances and keep the overall nearest. Returns 0 for none, 1 for a corner handle, 2
	/// otherwise. Example: min_dist 10 with handles at distances 12 and 6 captures the second and
	/// leaves min_dist at 6.
	/// </summary>
	public int IsHandleCloseEnough(CPoint mouse_point,
	                               double y_zoom_factor,
	                               double x_zoom_factor,
	                               bool b_set_captured,
	                               ref int min_dist,
	                               bool bCorner = false) {
		int dist;
		int ret_val = 0;

		// Cleared first, so a miss or a test-only call leaves nothing captured, whatever was
		// captured before.
		p_captured_handle = null;

		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			CDrawingHandle p_handle = handle_list.GetNext(ref pos);
			if (!bCorner || bCorner && p_handle.GetCorner()) {
				dist = p_handle.DistanceToHandle(mouse_point, y_zoom_factor, x_zoom_factor);

				if (dist < min_dist) {
					p_captured_handle = p_handle;
					min_dist          = dist;
				}
			}
		}

		if (p_captured_handle is not null) {
			if (p_captured_handle.GetCorner())
				ret_val = 1;
			else
				ret_val = 2;
		}

		if (!b_set_captured)
			p_captured_handle = null;

		return ret_val;
	}

	/// <summary>
	/// Manhattan distance, in zoomed coordinates, from the mouse to the nearest curve point; long
	/// arithmetic keeps large zoomed values from overflowing. With no points it returns
	/// int.MaxValue.
	/// </summary>
	public long DistanceToPoint(CPoint mouse_point, double y_zoom_factor, double x_zoom_factor) {
		long dist;
		long min_dist = int.MaxValue;

		for (int i = 0; i < no_of_points; i++) {
			dist = Math.Abs((long) (points[i].x * x_zoom_factor) - mouse_point.x) + Math.Abs((long) (points[i].y * y_zoom_factor) - mouse_point.y);
			if (dist < min_dist)
				min_dist = dist;
		}

		return min_dist;
	}

	/// <summary>
	/// Picks the point nearest the mouse with the same Manhattan metric, keeping the earlier index
	/// on ties, then hands its index to AddHandle.
	/// </summary>
	public bool AddHandleToGrimace(CPoint mouse_point,
	                               double y_zoom_factor,
	                               double x_zoom_factor,
	                               bool bJustTesting = false) {
		int point_in_array = 0;

		int min_dist = int.MaxValue;

		for (int i = 0; i < no_of_points; i++) {
			int dist = Math.Abs((int) (points[i].x * x_zoom_factor) - mouse_point.x) + Math.Abs((int) (points[i].y * y_zoom_factor) - mouse_point.y);
			if (dist < min_dist) {
				min_dist      = dist;
				point_in_array = i;
			}
		}

		return AddHandle(point_in_array, bJustTesting);
	}

	/// <summary>
	/// Inserts a non-corner handle at the chosen point just before the first handle whose x is
	/// greater, and captures it. Fails when that handle is under 15 from the previous one or when
	/// no handle lies to the right. Example: handles at x 0, 20, 100 and a point at x 50 insert
	/// before 100 (gap 80); handles at 0 and 10 reject a point at 5.
	/// </summary>
	public bool AddHandle(int point_in_array,
	                      bool bJustTesting) {
		bool ok = false;
		CDrawingHandle p_cur_hande, p_prev_handle = null;

		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null && !ok) {
			POSITION<CDrawingHandle> p_prev_pos = pos;
			p_cur_hande = handle_list.GetNext(ref pos);

			if (p_cur_hande.GetCoord().x > points[point_in_array].x) {
				if (p_prev_handle is not null && p_cur_hande.GetCoord().x - p_prev_handle.GetCoord().x < 15)
					break;

				ok = true;
				// With bJustTesting only the return value is produced; the list and capture stay
				// untouched.
				if (!bJustTesting) {
					p_captured_handle = new CDrawingHandle(points[point_in_array].x, points[point_in_array].y, false, false);
					handle_list.InsertBefore(p_prev_pos, p_captured_handle);
				}
			}
			p_prev_handle = p_cur_hande;
		}
		return ok;
	}

	/// <summary>
	/// Moves the captured handle to the mouse, keeping its old x when b_horizontal is false and its
	/// old y when b_vertical is false, then rebuilds points. Returns true only when a handle was
	/// captured; the end-handle branch below moves a handle yet returns false.
	/// </summary>
	public bool MoveCapturedHandle(CPoint mouse_point,
	                               bool   b_horizontal,
	                               bool   b_vertical,
	                               bool   edited,
	                               bool   bAuto = false,
	                               bool   b_Alf = false,
	                               bool   b_top = true) {
		CPoint new_mouse_point;
		CPoint handle_coord;
		CDrawingHandle p_handle;
		CDrawingHandle top_handle    = handle_list.GetHead();
		CDrawingHandle bottom_handle = handle_list.GetTail();

		if (p_captured_handle is not null) {
			// With bAuto a captured corner handle is locked to vertical movement.
			if (p_captured_handle.GetCorner() && bAuto)
				b_horizontal = false;

			new_mouse_point = new CPoint(mouse_point);

			handle_coord = p_captured_handle.GetCoord();
			if (!b_horizontal)
				new_mouse_point.x = handle_coord.x;
			if (!b_vertical)
				new_mouse_point.y = handle_coord.y;

			p_captured_handle.SetCoord(new_mouse_point, edited);

			// With b_Alf and horizontal movement locked, every other handle takes the mouse's y
			// (when vertical movement is allowed) and keeps its own x, so the handles line up at
			// one height.
			if (b_Alf && !b_horizontal) {
				POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
				while (pos is not null) {
					p_handle = handle_list.GetNext(ref pos);
					if (p_handle != p_captured_handle) {
						handle_coord     = p_handle.GetCoord();
						new_mouse_point = mouse_point;
						if (!b_horizontal)
							new_mouse_point.x = handle_coord.x;
						if (!b_vertical)
							new_mouse_point.y = handle_coord.y;
						p_handle.SetCoord(new_mouse_point, edited);
					}
				}
			}
			CalculateSplinePoints();
		} else if (b_Alf && !b_vertical) {
			new_mouse_point = new CPoint(mouse_point);

			CPoint handle_coord2;
			if (b_top) {
				handle_coord2 = top_handle.GetCoord();

				if (!b_horizontal)
					new_mouse_point.x = handle_coord2.x;
				if (!b_vertical)
					new_mouse_point.y = handle_coord2.y;

				top_handle.SetCoord(new_mouse_point, true);
			} else {
				handle_coord2 = bottom_handle.GetCoord();

				if (!b_horizontal)
					new_mouse_point.x = handle_coord2.x;
				if (!b_vertical)
					new_mouse_point.y = handle_coord2.y;

				bottom_handle.SetCoord(new_mouse_point, true);
			}
			CalculateSplinePoints();
		}
        return p_captured_handle is not null;
    }

	/// <summary>
	/// Snaps this curve's head and tail onto the left and right neighbour curves, either clamped to
	/// their ends (GetPointOnGrimace) or extrapolated beyond them
	/// (CalculateSplinePointsOutsideGrimace). Both neighbours are required; otherwise nothing
	/// changes. Each end handle's y selects a position along the neighbour's x, and the neighbour's
	/// y becomes the result's x.
	/// </summary>
	public void MoveEndHandles(CBoxGrimace p_left_grimace,
	                           CBoxGrimace p_right_grimace,
	                           bool bGoOverEnd) {
		if (p_left_grimace is null || p_right_grimace is null)
			return ;

		CDrawingHandle p_left_end_handle  = handle_list.GetHead();
		CDrawingHandle p_right_end_handle = handle_list.GetTail();

		CPoint spline_left_point, spline_right_point;
		if (bGoOverEnd) {
			spline_left_point  = p_left_grimace .CalculateSplinePointsOutsideGrimace(p_left_end_handle.GetCoord());
			spline_right_point = p_right_grimace.CalculateSplinePointsOutsideGrimace(p_right_end_handle.GetCoord());
		} else {
			spline_left_point  = p_left_grimace .GetPointOnGrimace(p_left_end_handle.GetCoord());
			spline_right_point = p_right_grimace.GetPointOnGrimace(p_right_end_handle.GetCoord());
		}

		p_left_end_handle .SetCoord(spline_left_point , bGoOverEnd);
		p_right_end_handle.SetCoord(spline_right_point, bGoOverEnd);

		// Removes interior handles within 7 of the new ends or beyond them. The scan restarts
		// after each removal, because RemoveAt invalidates the position being walked.
		bool any_deleted = true;
		CDrawingHandle p_handle;
		while (any_deleted) {
			any_deleted = false;
			POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
			while (pos != null) {
				POSITION<CDrawingHandle> prev_pos = pos;
				p_handle = handle_list.GetNext(ref pos);

				if (p_handle != p_left_end_handle && p_handle != p_right_end_handle) {
					if (p_handle.GetCoord().x < spline_left_point .x + 7 ||
					    p_handle.GetCoord().x > spline_right_point.x - 7) {
						handle_list.RemoveAt(prev_pos);
						any_deleted = true;
						break;
					}
				}
			}
		}

		CalculateSplinePoints();
	}

	/// <summary>
	/// Uses mouse_point.y as an x on this curve and returns that point with its axes exchanged,
	/// clamped to the first or last point outside the range. Example: points[0].x 100 and mouse y
	/// 103 give index 3 and return (points[3].y, 103).
	/// </summary>
	public CPoint GetPointOnGrimace(CPoint mouse_point) {
		CPoint spline_point;

		int array_position = mouse_point.y - points[0].x;

		if (array_position < 0) {
			spline_point.x = points[0].y;
			spline_point.y = points[0].x;
		} else if (array_position >= no_of_points) {
			spline_point.x = points[no_of_points - 1].y;
			spline_point.y = points[no_of_points - 1].x;
		} else {
			spline_point.x = points[array_position].y; // Swapped x and y's here!
			spline_point.y = points[array_position].x;
		}

		return spline_point;
	}

	/// <summary>
	/// No-op without a capture; otherwise ResetCoord on the captured handle, then a rebuild.
	/// </summary>
	public void MoveCapturedHandleBack() {
		if (p_captured_handle is not null) {
			p_captured_handle.ResetCoord();
			CalculateSplinePoints();
		}
	}

	/// <summary>
	/// Calls ResetCoord on every handle, then rebuilds points.
	/// </summary>
	public void MoveHandlesBack() {
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			handle_list.GetNext(ref pos).ResetCoord();
		}
		CalculateSplinePoints();
	}

	public bool FindLimits(ref CPoint mouse_point,
	                       CBoxGrimace p_prev_grimace,
	                       CBoxGrimace p_next_grimace) {
		return FindLimits(ref mouse_point, p_prev_grimace, p_next_grimace, CRect.zero);
	}

	/// <summary>
	/// Clamps mouse_point in place for dragging the captured handle: x stays at least 10 right of
	/// the preceding handle and 10 left of the following one, and y stays at least 10 below the
	/// previous curve and 10 above the next curve at that x. Example: a preceding handle at x 40
	/// moves a mouse x of 45 to 50. Returns false, leaving the mouse untouched, when nothing is
	/// captured; otherwise the result depends on SplitterRect.
	/// </summary>
	public bool FindLimits(ref CPoint mouse_point,
	                       CBoxGrimace p_prev_grimace,
	                       CBoxGrimace p_next_grimace,
	                       CRect SplitterRect) {
		CPoint limit_point;
		CDrawingHandle p_handle;

		if (p_captured_handle is not null) {
			CDrawingHandle p_left_handle  = null;
			CDrawingHandle p_right_handle = null;
			POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
			while (pos is not null) {
				p_handle = handle_list.GetNext(ref pos);
				if (p_handle == p_captured_handle) {
					if (pos is not null)
						p_right_handle = handle_list.GetNext(ref pos);
					if (p_left_handle is not null && mouse_point.x < p_left_handle.GetCoord().x + 10)
						mouse_point.x = p_left_handle.GetCoord().x + 10;

					if (p_right_handle is not null && mouse_point.x > p_right_handle.GetCoord().x - 10)
						mouse_point.x = p_right_handle.GetCoord().x - 10;
				}
				// Updated after every handle, so when the captured handle is reached this holds
				// the one before it (null for the head).
				p_left_handle = p_handle;
			}

			if (p_prev_grimace is not null) {
				limit_point = p_prev_grimace.GetLaneIntercept(mouse_point.x); //only top of grimace point could map to this mouse position
				if (mouse_point.y < limit_point.y + 10)
					mouse_point.y = limit_point.y + 10;
			}

			if (p_next_grimace is not null) {
				limit_point = p_next_grimace.GetLaneIntercept(mouse_point.x); //only bottom of grimace point could map to this mouse position
				if (mouse_point.y > limit_point.y - 10)
					mouse_point.y = limit_point.y - 10;
			}

			if (SplitterRect.IsRectNull())
				return true;
			else {
				// A non-null rectangle accepts the point only if its clamped y lies within
				// top..bottom inclusive.
				return mouse_point.y >= SplitterRect.top && mouse_point.y <= SplitterRect.bottom;
			}
		}
		return false;
	}

	/// <summary>
	/// Slope angles at both ends from the y change across five points, using a fixed run of 5.0.
	/// Example: points[0].y - points[4].y = 5 gives atan2(5, 5) ≈ 0.785 radians. Needs at least
	/// five points.
	/// </summary>
	public void GetCornerAngles(out float left_angle, out float right_angle) {
		double height;
		height     = points[0                ].y - points[4                 ].y;
		left_angle = (float) Math.Atan2(height, 5.0);

		height      = points[no_of_points - 1          ].y - points[no_of_points - 5           ].y;
		right_angle = (float) Math.Atan2(height, 5.0);
	}

	/// <summary>
	/// Collects handle coordinates in list order and asks CSpline for one point per x from head to
	/// tail. Example: head x 10 and tail x 60 ask for 51 points. Points are replaced only when
	/// CSpline reports success, so a failed fit keeps the previous curve.
	/// </summary>
	public virtual void CalculateSplinePoints() {
		int[] x_vals = new int[handle_list.GetCount()];
		int[] y_vals = new int[handle_list.GetCount()];
		CPoint coord;

		int cnt = 0;
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			coord       = handle_list.GetNext(ref pos).GetCoord();
			y_vals[cnt] = coord.y;
			x_vals[cnt] = coord.x;
			cnt++;
		}
		int no_of_points   = handle_list.GetTail().GetCoord().x - handle_list.GetHead().GetCoord().x + 1;
		CPoint[] new_points = new CPoint[no_of_points];
		if (CSpline.CalculateSpline(x_vals, y_vals, handle_list.GetCount(), new_points)) {
			points            = new_points;
			this.no_of_points = no_of_points;
		}
	}

	/// <summary>
	/// Splits the index span into no_of_lanes lanes, each percentage_width percent of an equal
	/// share and rounded down to an even width. The first lane starts at index 0 and the last ends
	/// at the final index. Returns the point at the centre of lane_no. Example: 101 points, 4
	/// lanes, 80% gives width 20 and interval (100-20)/3 ≈ 26.67, so lane 1 maps to (int)(10 +
	/// 26.67 + 0.5) = 37.
	/// </summary>
	public CPoint GetLaneCentre(int lane_no,
	                            int no_of_lanes,
	                            int percentage_width) {
		int lane_width = (int) ((no_of_points - 1) / (float) no_of_lanes * percentage_width / 100.0f);
		lane_width -= lane_width % 2;
		float interval;
		if (no_of_lanes == 1)
			interval = 0.0f;
		else
			interval = (no_of_points - 1 - lane_width) / (float) (no_of_lanes - 1);

		int array_position = (int) (lane_width / 2 + lane_no * interval + 0.5);
		if (array_position < 0)
			array_position = 0;
		if (array_position > no_of_points - 1)
			array_position = no_of_points - 1;

		return points[array_position];
	}

	/// <summary>
	/// Clamps x into the curve's x range before indexing. Example: points[0].x 100 with 5 points
	/// maps x 120 to 104.
	/// </summary>
	public CPoint GetLaneIntercept(int x_value) {
		if (x_value - points[0].x > no_of_points - 1)
			x_value = points[0].x + no_of_points - 1;
		if (x_value - points[0].x < 0)
			x_value = points[0].x;

		return points[x_value - points[0].x];
	}

	/// <summary>
	/// Scales x_value_from_top from 0..lane_length onto indices 0..no_of_points-1. The rounding
	/// term is added before the integer division, so the division still truncates. Example: 50, 101
	/// points, lane_length 200 gives 5000 / 200 = 25. Expects 0 &lt;= x_value_from_top &lt;=
	/// lane_length and a non-zero lane_length; nothing is clamped.
	/// </summary>
	public int GetYVal(int x_value_from_top,
	                   int lane_length) {
		int point_in_array = (int) (x_value_from_top * (no_of_points - 1) + 0.5) / lane_length;
		return points[point_in_array].y;
	}

	/// <summary>
	/// For each non-corner handle, writes a position at current_new_handle and advances it, in the
	/// order CBoxLane.SetHandlePositions reads its array. The array needs room for every non-corner
	/// handle from the starting index; a null array returns at once.
	/// </summary>
	public void GetNewHandlePositions(ref int             current_new_handle,
	                                  CPoint[]            new_handle_positions,
	                                  int                 lane_length,
	                                  CBoxGrimace         other_grimace,
	                                  int                 lane_no,
	                                  int                 no_of_lanes,
	                                  int                 top_x_value,
	                                  int                 percentage_width) {
		if (new_handle_positions == null )
			return ;

		int other_y_value;
		float interval;
		CDrawingHandle p_handle;

		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos != null) {
			p_handle = handle_list.GetNext(ref pos);

			if (!p_handle.GetCorner()) {
				CPoint p = p_handle.GetCoord();

				// x maps the handle's offset along this curve onto lane_length, then shifts by
				// top_x_value.
				new_handle_positions[current_new_handle].x = (int) ((p.x - points[0].x) * lane_length + 0.5) / (no_of_points - 1) + top_x_value;

				int this_y_value = p.y;
				other_y_value  = other_grimace.GetYVal(p.x - points[0].x, no_of_points - 1);

				// Same lane layout as GetLaneCentre, applied across the gap between the two
				// curves. Example: y 100 here and 201 on the other, 2 lanes at 100%: span 100,
				// width 50, interval 50, so lane 1 lands at 25 + 50 + 0.5 = 75, plus the smaller y
				// 100 = 175.
				int lane_width = (int) (Math.Abs(other_y_value - this_y_value - 1) / (float) no_of_lanes * percentage_width / 100.0f);
				lane_width -= lane_width % 2;

				if (no_of_lanes > 1)
					interval = (Math.Abs(other_y_value - this_y_value - 1) - lane_width) / (float) (no_of_lanes - 1);
				else
					interval = 0.0f;

				new_handle_positions[current_new_handle].y = (int) (lane_width / 2 + lane_no * interval + 0.5);

				if (other_y_value > this_y_value)
					new_handle_positions[current_new_handle].y += this_y_value;
				else
					new_handle_positions[current_new_handle].y += other_y_value;

				current_new_handle++;
			}
		}
	}

	/// <summary>
	/// Stops at the first point for which Lane.GetCrossOverPoint reports true and returns that
	/// call's out value; otherwise it returns the last call's value, or 0 when there are no points.
	/// </summary>
	public int PointCrossesLane(Lane p_lane) {
		int res = 0;

		for (int i = 0; i < no_of_points; i++) {
			if (p_lane.GetCrossOverPoint(points[i], out res))
				break;
		}
		return res;
	}

	/// <summary>
	/// Clamps both x values to indices, then walks from the capture index toward the mouse index,
	/// excluding the capture index itself. It stops at the first point whose y is at least y_limit
	/// (top) or at most y_limit (not top). If no point matches, the result is the mouse index.
	/// </summary>
	public CPoint FindPointOnGrimace(int x_cap_point,
	                                 int x_mouse_point,
	                                 int y_limit,
	                                 bool top) {
		int cap_array_position   = x_cap_point   - points[0].x;

		if (cap_array_position < 0)
			cap_array_position = 0;
		if (cap_array_position > no_of_points - 1)
			cap_array_position = no_of_points - 1;

		int mouse_array_position = x_mouse_point - points[0].x;
		if (mouse_array_position < 0)
			mouse_array_position = 0;
		if (mouse_array_position > no_of_points - 1)
			mouse_array_position = no_of_points - 1;

		int final_array_position = mouse_array_position;
		if (cap_array_position > mouse_array_position) {
			// Example: capture index 10, mouse index 5, top, limit 50. If points[9].y is 55 the
			// walk stops at 9, and the check below moves it to 10 when points[10].y is also at
			// least 50.
			for (int i = cap_array_position - 1; i >= mouse_array_position; i--) {
				if ((!top && points[i].y <= y_limit) ||
				    ( top && points[i].y >= y_limit)) {
					final_array_position = i;
					break;
				}
			}
			if (final_array_position == cap_array_position - 1) //failed so return intercept of current position
				if ((!top && points[cap_array_position].y <= y_limit) ||
				    ( top && points[cap_array_position].y >= y_limit))
					final_array_position = cap_array_position;
		} else {
			// When the capture and mouse indices are equal this loop does not run, and the capture
			// point is returned.
			for (int i = cap_array_position + 1; i <= mouse_array_position; i++) {
				if ((!top && points[i].y <= y_limit) ||
				    ( top && points[i].y >= y_limit)) {
					final_array_position = i;
					break;
				}
			}
			if (final_array_position == cap_array_position + 1)
				if ((!top && points[cap_array_position].y <= y_limit) ||
				    ( top && points[cap_array_position].y >= y_limit))
					final_array_position = cap_array_position;
		}
		return points[final_array_position];
	}

	/// <summary>
	/// Appends copies of another curve's handles with the corner flag cleared, keeping any existing
	/// handles; points are not recomputed here.
	/// </summary>
	public void CopyHandles(CBoxGrimace p_original_box_grimace) {
		POSITION<CDrawingHandle> pos = p_original_box_grimace.handle_list.GetHeadPosition();
		while (pos is not null) {
			CDrawingHandle p_handle = new CDrawingHandle(p_original_box_grimace.handle_list.GetNext(ref pos));
			p_handle.SetCorner(false);
			handle_list.AddTail(p_handle);
		}
		p_captured_handle = null;
	}


	/// <summary>
	/// Shifts every handle by the offsets through the three-argument SetCoord, then rebuilds
	/// points.
	/// </summary>
	public void MoveWholeGrimace(int x_point_offset, int y_point_offset) {
		CPoint handle_coord;
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			CDrawingHandle p_handle = handle_list.GetNext(ref pos);
			handle_coord    = p_handle.GetCoord();
			handle_coord.x += x_point_offset;
			handle_coord.y += y_point_offset;
			p_handle.SetCoord(handle_coord, true, false);
		}
		CalculateSplinePoints();
	}


	/// <summary>
	/// Clamps each handle inside the rectangle, edges inclusive. Only handles are clamped; the
	/// rebuilt spline between them can still pass outside.
	/// </summary>
	public void LimitGrimace(CRect SplitterImageRect) {
		CPoint handle_coord;
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			CDrawingHandle p_handle = handle_list.GetNext(ref pos);
			handle_coord = p_handle.GetCoord();
			if (handle_coord.x < SplitterImageRect.left)
				handle_coord.x = SplitterImageRect.left;
			if (handle_coord.y < SplitterImageRect.top)
				handle_coord.y = SplitterImageRect.top;
			if (handle_coord.x > SplitterImageRect.right)
				handle_coord.x = SplitterImageRect.right;
			if (handle_coord.y > SplitterImageRect.bottom)
				handle_coord.y = SplitterImageRect.bottom;
			p_handle.SetCoord(handle_coord);
		}
		CalculateSplinePoints();
	}


	/// <summary>
	/// Inside the range it gives the same exchanged-axis lookup as GetPointOnGrimace. Outside it,
	/// CSpline.CalculateExtraSpline extrapolates from the handles at mouse_point.y and its out
	/// point is returned as given.
	/// </summary>
	public CPoint CalculateSplinePointsOutsideGrimace(CPoint mouse_point) {
		CPoint spline_point;
		int array_position = mouse_point.y - points[0].x;
		if (array_position >= 0 && array_position < no_of_points) {
			spline_point.x = points[array_position].y; // Swapped x and y's here!
			spline_point.y = points[array_position].x;
			return spline_point;
		} else {
			int[] x_vals = new int[handle_list.GetCount()];
			int[] y_vals = new int[handle_list.GetCount()];
			CPoint coord;

			int cnt = 0;
			POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
			while (pos is not null) {
				coord       = handle_list.GetNext(ref pos).GetCoord();
				y_vals[cnt] = coord.y;
				x_vals[cnt] = coord.x;
				cnt++;
			}
			CSpline.CalculateExtraSpline(x_vals, y_vals, handle_list.GetCount(), mouse_point.y, out spline_point);
		}
		return spline_point;
	}


	/// <summary>
	/// Moves this head (bTop) or tail onto the other curve's first (bStart) or last point, with
	/// that point's axes exchanged, then rebuilds.
	/// </summary>
	public void MoveEndHandlesToMatch(CBoxGrimace p_capture_grimace,
	                                  bool bTop,
	                                  bool bStart) {
		CDrawingHandle top_handle    = handle_list.GetHead();
		CDrawingHandle bottom_handle = handle_list.GetTail();

		CPoint spline_coord_start;
		spline_coord_start.y = p_capture_grimace.GetStartPoint().x;
		spline_coord_start.x = p_capture_grimace.GetStartPoint().y;

		CPoint spline_coord_end;

		spline_coord_end.y = p_capture_grimace.GetEndPoint().x;
		spline_coord_end.x = p_capture_grimace.GetEndPoint().y;

		if (bStart) {
			if (bTop)
				top_handle.SetCoord(spline_coord_start, true);
			else
				bottom_handle.SetCoord(spline_coord_start, true);
		} else {
			if (bTop)
				top_handle.SetCoord(spline_coord_end, true);
			else
				bottom_handle.SetCoord(spline_coord_end, true);
		}

		CalculateSplinePoints();
	}

	/// <summary>
	/// The x gap between the first two handles, or between the last two; needs at least two
	/// handles.
	/// </summary>
	public int DistanceToNextHandle(bool bStart) {
		CDrawingHandle first, second;

		if (bStart) {
			POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
			first  = handle_list.GetNext(ref pos);
			second = handle_list.GetNext(ref pos);
		} else {
			POSITION<CDrawingHandle> pos = handle_list.GetTailPosition();
			second = handle_list.GetPrev(ref pos);
			first  = handle_list.GetPrev(ref pos);
		}
		return second.GetCoord().x - first.GetCoord().x;
	}


	/// <summary>
	/// Smallest vertical gap between the interior handles and p_grimace at the same x: handle y
	/// minus curve y when bPrev, the reverse otherwise. Example: interior handles at y 120 and 130
	/// over curve y 100 give 20. Returns -1 when there are no interior handles.
	/// </summary>
	public int FindMiddleLimits(CBoxGrimace p_grimace, bool bPrev) {
		CDrawingHandle p_handle;
		CDrawingHandle start_handle  = handle_list.GetHead();
		CDrawingHandle finish_handle = handle_list.GetTail();

		int result   = int.MaxValue;

		CPoint mouse_coord;
		CPoint lane_coord;
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			p_handle = handle_list.GetNext(ref pos);
			if (p_handle != start_handle && p_handle != finish_handle) {
				mouse_coord = p_handle.GetCoord();
				lane_coord  = p_grimace.GetLaneIntercept(mouse_coord.x);

				if (bPrev)
				{
					if (mouse_coord.y - lane_coord.y < result)
						result = mouse_coord.y - lane_coord.y;
				}
				else if (lane_coord.y - mouse_coord.y < result)
					result = lane_coord.y - mouse_coord.y;

			}
		}

		if (result == int.MaxValue)
			result = -1;

		return result;
	}

	/// <summary>
	/// Returns the nearest handle distance capped at 10. Here bCorner true includes every handle
	/// and false excludes corner handles, the reverse of the filter in IsHandleCloseEnough.
	/// </summary>
	public int DistanceToNearestHandle(CPoint mouse_point,
	                                   double y_zoom_factor,
	                                   double x_zoom_factor,
	                                   bool bCorner) {
		int dist;
		int min_dist = 10;

		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			CDrawingHandle p_handle = handle_list.GetNext(ref pos);
			if (bCorner || !bCorner && !p_handle.GetCorner()) {
				dist = p_handle.DistanceToHandle(mouse_point, y_zoom_factor, x_zoom_factor);

				if (dist < min_dist)
					min_dist = dist;
			}
		}
		return min_dist;
	}

	/// <summary>
	/// Removes the nearest handle closer than 10, with the same filter as DistanceToNearestHandle,
	/// and rebuilds only if one was removed. With bCorner true the end handles are candidates too,
	/// and removing one makes its neighbour the new head or tail.
	/// </summary>
	public void DeleteHandle(CPoint mouse_point,
	                         double y_zoom_factor,
	                         double x_zoom_factor,
	                         bool bCorner) {
		int dist;
		int min_dist = 10;
		CDrawingHandle p_closest_handle = null;

		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		POSITION<CDrawingHandle> last_pos = null, pClosestPos = null;
		while (pos is not null) {
			last_pos = pos;
			CDrawingHandle p_handle = handle_list.GetNext(ref pos);
			if (bCorner || !bCorner && !p_handle.GetCorner()) {
				dist = p_handle.DistanceToHandle(mouse_point, y_zoom_factor, x_zoom_factor);

				if (dist < min_dist) {
					min_dist        = dist;
					p_closest_handle = p_handle;
					pClosestPos     = last_pos;
				}
			}
		}

		if (p_closest_handle is not null) {
			handle_list.RemoveAt(pClosestPos);
			CalculateSplinePoints();
		}
	}

	/// <summary>
	/// Moves the head to x 0 and the tail to x gel_width, keeping their y, so the rebuilt curve
	/// spans gel_width + 1 points.
	/// </summary>
	public void MoveHandlesToEnds(int gel_width) {
		CDrawingHandle top_handle    = handle_list.GetHead();
		CDrawingHandle bottom_handle = handle_list.GetTail();

		CPoint handle_coord = top_handle.GetCoord();
		handle_coord.x = 0;
		top_handle.SetCoord(handle_coord, false);

		handle_coord = bottom_handle.GetCoord();
		handle_coord.x = gel_width;
		bottom_handle.SetCoord(handle_coord, false);

		CalculateSplinePoints();
	}

	public int GetEndHandleYPosition(bool bStart) {
		CDrawingHandle p_handle;
		if (bStart)
			p_handle = handle_list.GetHead();
		else
			p_handle = handle_list.GetTail();

		return p_handle.GetCoord().y;
	}

	/// <summary>
	/// Takes the first point for which Lane.CalculateSplinePointsOutsideLane returns an x other
	/// than -1; -1 means no result, and (0, 0) is returned when no point gives one.
	/// </summary>
	public CPoint NewPointCrossesLane(Lane p_lane) {
		CPoint spline_point = new CPoint(0, 0);

		for (int i = 0; i < no_of_points; i++) {
			spline_point = p_lane.CalculateSplinePointsOutsideLane(points[i]);
			if (spline_point.x != -1)
				break;
		}

		if (spline_point.x == -1)
			spline_point.x = spline_point.y = 0;

		return spline_point;
	}

	/// <summary>
	/// Adjusts points directly rather than handles, so the next CalculateSplinePoints discards
	/// these changes. Acts only while a handle is captured.
	/// </summary>
	public void CheckSplinesDoNotOverlap(CBoxGrimace p_prev_grimace,
	                                     CBoxGrimace p_next_grimace,
	                                     CRect SplitterImageRect) {
		if (p_captured_handle is null)
			return ;

		if (p_prev_grimace is not null) {
			// Each point stays at least 10 below the previous curve's point at the same x, matched
			// by offset from that curve's points[0].x; x values outside that curve are skipped.
			int point_in_grimace, start_x = p_prev_grimace.points[0].x;
			for (int i = 0; i < no_of_points; i++) {
				point_in_grimace = points[i].x - start_x;
				if (point_in_grimace >= 0 && point_in_grimace < p_prev_grimace.no_of_points) {
					if (points[i].y < p_prev_grimace.points[point_in_grimace].y + 10)
						points[i].y = p_prev_grimace.points[point_in_grimace].y + 10;
				}
			}
		} else {
			// Without a previous curve, points are clamped to the rectangle's top instead.
			for (int i = 0; i < no_of_points; i++) {
				if (points[i].y < SplitterImageRect.top)
					points[i].y = SplitterImageRect.top;
			}
		}
		// Applied second, so when the two curves are under 20 apart this limit wins.
		if (p_next_grimace is not null) {
			int point_in_grimace;
			int start_x = p_next_grimace.points[0].x;
			for (int i = 0; i < no_of_points; i++) {
				point_in_grimace = points[i].x - start_x;
				if (point_in_grimace >= 0 && point_in_grimace < p_next_grimace.no_of_points) {
					if (points[i].y > p_next_grimace.points[point_in_grimace].y - 10)
						points[i].y = p_next_grimace.points[point_in_grimace].y - 10;
				}
			}
		} else {
			for (int i = 0; i < no_of_points; i++) {
				if (points[i].y > SplitterImageRect.bottom)
					points[i].y = SplitterImageRect.bottom;
			}
		}
	}

	/// <summary>
	/// Largest handle y; starting from 0 means all-negative values return 0.
	/// </summary>
	public int GetHighestHandlesYValue() {
		int result = 0;

		CPoint handle_coord;
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			handle_coord = handle_list.GetNext(ref pos).GetCoord();
			if (handle_coord.y > result)
				result = handle_coord.y;
		}

		return result;
	}

	/// <summary>
	/// Smallest handle y, or int.MaxValue when the list is empty.
	/// </summary>
	public int GetLowestHandlesYValue() {
		int result = int.MaxValue;

		CPoint handle_coord;
		POSITION < CDrawingHandle > pos = handle_list.GetHeadPosition();
		while (pos != null) {
			handle_coord = handle_list.GetNext(ref pos).GetCoord();
			if (handle_coord.y < result)
				result = handle_coord.y;
		}

		return result;
	}
}
