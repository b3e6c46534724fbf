/*
 * Represents a lane as a handle list and a points array sampled per integer x, starting as a
 * horizontal line of lane_length points. Interior handles are added, then positioned from an array
 * by SetHandlePositions, and CalculatePoints refits the points through CSpline.
 * CalculateLanePoints and SetHandles export the result to caller lists, with coordinates passed y
 * first, and add four corner handles offset by half the lane width around the two ends.
 */
using System.Collections.Generic;

namespace CALTADEX.Port.D;

internal class CBoxLane {
	private CList<CDrawingHandle> handle_list = new();

	/// <summary>
	/// The number of sampled points along x.
	/// </summary>
	public int GetHeight() { return no_of_points; }

	private CPoint[]      points;
	private int           no_of_points;

	/// <summary>
	/// One point per x from start_position.x, all at start_position.y. A length of zero or less
	/// leaves points null, but both end handles are still created, the tail at x start +
	/// lane_length - 1.
	/// </summary>
	public CBoxLane(CPoint start_position, int lane_length) {
		no_of_points = lane_length;
		points       = null;
		if (no_of_points > 0)
			points = new CPoint[no_of_points];

		if (points != null) {
			for (int i = 0; i < no_of_points; i++) {
				points[i].y = start_position.y;
				points[i].x = start_position.x + i;
			}
		}
		CDrawingHandle p_handle;

		p_handle = new CDrawingHandle(start_position.x, start_position.y, true, false);

		handle_list.AddTail(p_handle);

		p_handle = new CDrawingHandle(start_position.x + lane_length - 1, start_position.y, true, false);

		handle_list.AddTail(p_handle);
	}

	/// <summary>
	/// A null source yields an empty lane with no points and no handles.
	/// </summary>
	public CBoxLane(CBoxLane p_original_box_lane) {
		no_of_points = 0;
		points = null;
		if (p_original_box_lane is not null) {
			no_of_points = p_original_box_lane.no_of_points;
			if (no_of_points > 0)
				points = new CPoint[no_of_points];
		}

		if (points is not null)
			for (int i = 0; i < no_of_points; i++) {
				points[i].y = p_original_box_lane.points[i].y;
				points[i].x = p_original_box_lane.points[i].x;
			}

		if (p_original_box_lane is not null) {
			CDrawingHandle p_handle;
			POSITION<CDrawingHandle> pos = p_original_box_lane.handle_list.GetHeadPosition();
			while (pos is not null) {
				p_handle = new CDrawingHandle(p_original_box_lane.handle_list.GetNext(ref pos));
				if (p_handle is not null)
					handle_list.AddTail(p_handle);
			}
		}
	}

	/// <summary>
	/// Inserts a non-corner handle at (0, 0) right after the head; it stays there until
	/// SetHandlePositions assigns it.
	/// </summary>
	public void AddHandle() {
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		CDrawingHandle new_handle = new CDrawingHandle(0, 0, false, false);
		handle_list.InsertAfter(pos, new_handle);
	}


	/// <summary>
	/// Non-corner handles take array entries in list order, so the array needs one entry per
	/// non-corner handle. The end handles are then set, passing y before x, and points are
	/// refitted.
	/// </summary>
	public void SetHandlePositions(CPoint top_position,
	                               CPoint bottom_position,
	                               CPoint[] new_handle_positions) {
		int current_new_handle = 0;
		CDrawingHandle p_handle;
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			p_handle = handle_list.GetNext(ref pos);

			if (!p_handle.GetCorner()) {
				p_handle.SetCoord(new_handle_positions[current_new_handle], false);
				current_new_handle++;
			}
		}

		CDrawingHandle top_handle    = handle_list.GetHead();
		CDrawingHandle bottom_handle = handle_list.GetTail();
		top_handle.SetCoord(top_position.y, top_position.x, false);
		bottom_handle.SetCoord(bottom_position.y, bottom_position.x, false);


		CalculatePoints();
	}


	/// <summary>
	/// Unlike CBoxGrimace, a handle whose x equals the last kept x does not advance cnt, so the
	/// next handle overwrites its slot. Example: x values 0, 0, 10 send CSpline only 0 and 10.
	/// </summary>
	public void CalculatePoints() {
		int[]    x_vals      = new int [handle_list.GetCount()];
		int[]    y_vals      = new int [handle_list.GetCount()];
		CPoint  coord;
		int cnt = 0;
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		while (pos is not null) {
			coord = handle_list.GetNext(ref pos).GetCoord();
			y_vals[cnt] = coord.y;
			x_vals[cnt] = coord.x;
			if (cnt == 0 || x_vals[cnt] - x_vals[cnt - 1] != 0)
				cnt++;
		}
		int no_of_points = handle_list.GetTail().GetCoord().x - handle_list.GetHead().GetCoord().x + 1;
		CPoint[] new_points = new CPoint[no_of_points];
		if (CSpline.CalculateSpline(x_vals, y_vals, cnt, new_points)) {
			points            = new_points;
			this.no_of_points = no_of_points;
		}
	}


	/// <summary>
	/// Leaves the list empty when only the two end handles exist; otherwise emits every point,
	/// passing y before x to the CPoint constructor.
	/// </summary>
	public void CalculateLanePoints(List<CPoint> lane_points) {
		lane_points.Clear();
		if (handle_list.GetCount() == 2)
			return;
		for (int i = 0; i < no_of_points; i++) {
			lane_points.Add(new CPoint(points[i].y, points[i].x));
		}
	}

	/// <summary>
	/// Exports copies of the handles, passing y first, and forces each x at least 7 beyond the
	/// previous exported x. The adjusted value feeds the next check, so x values 0, 3, 5 become 0,
	/// 7, 14; the lane's own handles are unchanged. corner_handles is cleared and refilled with
	/// four handles at the head's and tail's y ± lane_width / 2 (integer division, so width 5 gives
	/// ±2).
	/// </summary>
	public void SetHandles(CList<CDrawingHandle>   lane_handles,
	                       CObArray<CDrawingHandle> corner_handles,
	                       int                     lane_width) {
		CPoint handle_coord    = new ();
		CPoint prev_handle_coord = new ();
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		bool bFirst = false;
		while (pos is not null) {
			handle_coord = handle_list.GetNext(ref pos).GetCoord();
			if (bFirst && handle_coord.x - prev_handle_coord.x < 7) //lane crowded so limit width
			{
				handle_coord.x = prev_handle_coord.x + 7;
			}
			lane_handles.AddTail(new CDrawingHandle(handle_coord.y, handle_coord.x, false, true));
			prev_handle_coord = handle_coord;
			bFirst = true;
		}

		CDrawingHandle top_handle    = handle_list.GetHead();
		CDrawingHandle bottom_handle = handle_list.GetTail();

		CPoint top_handle_coord    = top_handle.GetCoord();
		CPoint bottom_handle_coord = bottom_handle.GetCoord();

		corner_handles.RemoveAll();

		corner_handles.Add(new CDrawingHandle(top_handle_coord.y - lane_width / 2, top_handle_coord.x, true, true));
		corner_handles.Add(new CDrawingHandle(top_handle_coord.y + lane_width / 2, top_handle_coord.x, true, true));

		corner_handles.Add(new CDrawingHandle(bottom_handle_coord.y - lane_width / 2, bottom_handle_coord.x, true, true));
		corner_handles.Add(new CDrawingHandle(bottom_handle_coord.y + lane_width / 2, bottom_handle_coord.x, true, true));
	}

	/// <summary>
	/// Removes the handle right after the head; with only the two end handles that is the tail.
	/// </summary>
	public void DeleteHandle() {
		POSITION<CDrawingHandle> pos = handle_list.GetHeadPosition();
		handle_list.GetNext(ref pos);
		POSITION<CDrawingHandle> closest_pos = pos;
		handle_list.GetNext(ref pos);
		handle_list.RemoveAt(closest_pos);
	}
}
