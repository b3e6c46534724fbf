/*
 * Models an Rf line on a gel as a points array indexed by x plus a list of drawing handles kept in
 * ascending x order, from which the points are rebuilt. Automatic placement goes through
 * AddNewHandle, FillInEnds and then CalculatePoints, which fills the points between handles by
 * straight segments or the base spline and extends them to a chosen end x. The b_Edited flag
 * separates the two modes: once set, AddNewHandle, FillInEnds and an unforced Initialize leave the
 * handles alone, while FindClosestHandle and DeleteClosestHandle act only on an edited line.
 * AddHandleToRfLine switches modes, replacing the automatic handles with two end handles on first
 * use.
 */
using System;
using System.Collections.Generic;

namespace CALTADEX.Port.D
{
    class CRfLine : CBoxGrimace
    {
        // Attributes
        protected float rf;
        /// <summary>
        /// Set once the line has been reshaped by hand; blocks automatic handle changes until
        /// Initialize(true) clears it.
        /// </summary>
        protected bool b_Edited;
        /// <summary>
        /// Separate mark that the rf value itself was edited; also cleared only by
        /// Initialize(true).
        /// </summary>
        protected bool b_Value_Edited;

        public CRfLine() : base()
        {
            rf = 0;
            b_Edited = false;
            b_Value_Edited = false;
            p_captured_handle = null;
        }

        public CRfLine(CRfLine p_rf_line)
        {
            rf = p_rf_line.rf;
            b_Edited = p_rf_line.b_Edited;
            b_Value_Edited = p_rf_line.b_Value_Edited;
            // A captured handle refers to one of the source line's handles, so the copy starts
            // with none.
            p_captured_handle = null;
            no_of_points = p_rf_line.no_of_points;
            points = new CPoint[no_of_points];
            // Copies the per-x points, then each handle through CDrawingHandle's copy constructor,
            // keeping list order.
            for (int i=0; i < no_of_points; i++)
            {
                points[i].y = p_rf_line.points[i].y;
                points[i].x = p_rf_line.points[i].x;
            }

            // Copy Handle List
            CDrawingHandle pDrawingHandle;
            POSITION<CDrawingHandle> pos = p_rf_line.handle_list.GetHeadPosition();
            while (pos != null)
            {
                pDrawingHandle = new CDrawingHandle(p_rf_line.handle_list.GetNext(ref pos));
                handle_list.AddTail(pDrawingHandle);
            }
        }

        public CRect CalcRectOfRfNumberBox(CPoint offset, double y_zoom_factor,
                         double x_zoom_factor, int text_length,
                         int text_height)
        {
            // Turns the view x offset into a points index by undoing the zoom and subtracting the
            // first point's x, clamped at 0; e.g. offset 100, zoom 2 and a first x of 10 give
            // index 40.
            int start_pt = (int)(offset.x / x_zoom_factor) - points[0].x;
            if (start_pt < 0) start_pt = 0;
            int max_pt = points[start_pt].y;
            // Scans the data span under the box width (8 + text_length view pixels), e.g.
            // text_length 32 at zoom 2 covers indices 40 to 59, so that span must lie inside
            // points.
            for (int i = start_pt; i < start_pt + (int)((8 + text_length) / x_zoom_factor); i++)
            {
                if (points[i].y > max_pt) max_pt = points[i].y;
            }

            CRect rect_of_value_box = new CRect();
            // Places the box 5 pixels in and 3 view pixels below the largest y in that span, so it
            // sits just under the line; a maximum of 50 at y zoom 1.5 gives a top of 78.
            rect_of_value_box.SetRect(5, (int)(max_pt * y_zoom_factor + 3), 8 + text_length, (int)(max_pt * y_zoom_factor + 3 + text_height));

            return rect_of_value_box;
        }

        //to set rf 
        public void SetRf(float new_rf)
        {
            rf = new_rf;
        }
        public void SetEdited()
        {
            b_Edited = true;
        }
        public void SetValueEdited()
        {
            b_Value_Edited = true;
        }
        public float GetRf()
        {
            return rf;
        }

        public bool IsEdited()
        {
            //to check edited flag
            return b_Edited;
        }

        public bool IsValueEdited()
        {
            return b_Value_Edited;
        }

        public void Initialize(bool b_get_rid_of_edits = false)
        {
            // An edited line keeps its handles unless the caller forces a reset, which also clears
            // both edit flags.
            if (b_Edited && !b_get_rid_of_edits) return;
            if (b_get_rid_of_edits)
            {
                b_Value_Edited = false;
                b_Edited = false;
            }

            handle_list.RemoveAll();
        }

        public void AddNewHandle(CPoint handle_point)
        {
            if (b_Edited) return;
            //to add a new handle to the list
            CDrawingHandle new_handle = new CDrawingHandle(handle_point.x, handle_point.y, false, false);
            // Keeps handle_list sorted by x: the new handle goes before the first handle with a
            // larger x, is dropped when one with the same x exists, and otherwise goes last; e.g.
            // with handles at 10 and 30, x 20 lands between them, 30 is ignored and 40 is
            // appended.
            bool added_new_handle = false;
            POSITION<CDrawingHandle> position = handle_list.GetHeadPosition();
            while (position != null && added_new_handle == false)
            {
                POSITION<CDrawingHandle> position_before_this_handle = position;
                CDrawingHandle handle = handle_list.GetNext(ref position);
                if (handle.GetCoord().x > handle_point.x)
                {
                    added_new_handle = true;
                    handle_list.InsertBefore(position_before_this_handle, new_handle);
                }
                if (handle.GetCoord().x == handle_point.x) added_new_handle = true;
            }
            if (!added_new_handle) handle_list.AddTail(new_handle);
        }

        public void FillInEnds(int gel_width)
        {
            if (b_Edited) return;
            //to fill in the start and end of an rf line
            CDrawingHandle temphandle1 = handle_list.GetHead();
            CDrawingHandle temphandle2 = handle_list.GetTail();
            //add a handle at the start if the first handle is not there
            if (temphandle1.GetCoord().x != 0)
            {
                CDrawingHandle new_handle = new CDrawingHandle(0, temphandle1.GetCoord().y, false, false);
                handle_list.AddHead(new_handle);
            }
            //finally links the last handle to the end of the gel
            if (temphandle2.GetCoord().x != gel_width)
            {
                CDrawingHandle new_handle = new CDrawingHandle(gel_width, temphandle2.GetCoord().y, false, false);
                handle_list.AddTail(new_handle);
            }
        }

        public bool FindClosestHandle(CPoint mouse_point, double y_zoom_factor,
                                 double x_zoom_factor, bool b_set_captured, ref int min_dist)
        {
            if (b_Edited)
            {
                // A nonzero result from IsHandleCloseEnough counts as a hit; min_dist is passed
                // through to it by reference.
                int dist_to_handle = IsHandleCloseEnough(mouse_point, y_zoom_factor, x_zoom_factor, b_set_captured, ref min_dist, false);
                if (dist_to_handle != 0) return true;
            }
            return false;
        }

        public void AddHandleToRfLine(CPoint mouse_point, double y_zoom_factor, double x_zoom_factor, int gel_width)
        {
            // On the first edit the automatic handles are discarded and replaced by two end
            // handles at x 0 and gel_width that take the current line's first and last y.
            if (b_Edited == false)
            {
                CDrawingHandle pHandle;
                POSITION<CDrawingHandle> position = handle_list.GetHeadPosition();
                while (position != null)
                {
                    pHandle = handle_list.GetNext(ref position);
                }
                handle_list.RemoveAll();
                //to add a new handle to the list
                pHandle = new CDrawingHandle(0, points[0].y, false, false);
                handle_list.AddTail(pHandle);
                pHandle = new CDrawingHandle(gel_width, points[no_of_points - 1].y, false, false);
                handle_list.AddTail(pHandle);
            }
            b_Edited = true;

            // Clicks within 20 data units of either end grab that end handle instead of adding
            // one; e.g. at x zoom 2 a click at view x 30 maps to 15 and captures the head.
            if (mouse_point.x / x_zoom_factor < 20)
            {
                p_captured_handle = handle_list.GetHead();
                return;
            }
            if (mouse_point.x / x_zoom_factor > gel_width - 20)
            {
                p_captured_handle = handle_list.GetTail();
                return;
            }
            AddHandleToGrimace(mouse_point, y_zoom_factor, x_zoom_factor, false);

        }

        public void GetRfLineEndPoints(out CPoint start_point, out CPoint end_point)
        {
            // Reads the first and last computed points, so no_of_points must be at least 1.
            start_point = points[0];
            end_point = points[no_of_points - 1];
        }

        public bool UnderRfLine(CPoint mouse_point)
        {
            // The mouse x is used directly as an index, which matches x after CalculatePoints
            // because point i then has x = i; the point must be in data coordinates and inside the
            // array. A larger y than the line's counts as under it.
            CPoint point = points[mouse_point.x];
            if (mouse_point.y > point.y)
                return true;
            return false;
        }

        public int YValueAtXPoint(CPoint mouse_point)
        {
            return points[mouse_point.x].y;
        }

        public bool IsPointInEditBox(CRfLine.CDC pDC, CPoint mouse_point, CPoint offset,
                                     double y_zoom_factor, double x_zoom_factor)
        {
            throw new Exception("is this needed?");
        }

        public int CalcExtraYOffsetOfRfNumberBox(CRfLine.CDC pDC, CPoint offset,
                                                 double y_zoom_factor, double x_zoom_factor)
        {
            throw new Exception("is this needed?");
        }

        public bool DeleteClosestHandle(CPoint mouse_point, double y_zoom_factor,
                               double x_zoom_factor)
        {
            // Refuses when exactly two handles remain or the line has not been edited.
            if (handle_list.GetCount() == 2 || !b_Edited) return false;

            // Delete the closest handle to the provided point (usually the mouse point).
            bool delete_handle = false;
            int min_dist;
            min_dist = 20; //20 pixels away is the max allowed
            // The 20-pixel reach grows when zoomed out: at y zoom 0.5 it becomes 40.
            if (y_zoom_factor < 1)
                min_dist = (int)(min_dist / y_zoom_factor); //set a minimal distance
            int dist_to_handle;
            CDrawingHandle closest_handle = null;
            POSITION<CDrawingHandle> position = handle_list.GetHeadPosition();
            POSITION<CDrawingHandle> closest_handle_pos = null, pos_to_remove = null;
            while (position != null)
            {
                closest_handle_pos = position;
                closest_handle = handle_list.GetNext(ref position);
                dist_to_handle = closest_handle.DistanceToHandle(mouse_point, y_zoom_factor, x_zoom_factor);
                // Only a strictly closer handle replaces the current choice, so on a tie the
                // earlier handle in the list wins.
                if (dist_to_handle < min_dist)
                {
                    min_dist = dist_to_handle;
                    p_captured_handle = closest_handle;
                    delete_handle = true;
                    pos_to_remove = closest_handle_pos;
                }
            }
            if (delete_handle)
            {
                p_captured_handle = null;
                handle_list.RemoveAt(pos_to_remove);
                //update the points on the rf line
                CalculateSplinePoints();
                return true;
            }
            return false;
        }

        public override void CalculateSplinePoints()
        {
            throw new Exception("is this needed?");
        }

        public void CalculatePoints(bool bUseCurve, int end_x)
        {
            if (bUseCurve)
            {
                //just recall the base class CalculateSplinePoints
                base.CalculateSplinePoints();
            }
            else
            {
                CDrawingHandle head_handle = handle_list.GetHead();
                CDrawingHandle tail_handle = handle_list.GetTail();
                // Straight segments: the array covers every x from the head handle to the tail
                // handle inclusive, e.g. handles at 0 and 10 give 11 points; at least two handles
                // in ascending x are needed.
                no_of_points = tail_handle.GetCoord().x - head_handle.GetCoord().x + 1;
                CPoint[] xy = new CPoint[no_of_points];
                points = xy;
                POSITION<CDrawingHandle> position = handle_list.GetHeadPosition();
                CDrawingHandle first_handle = handle_list.GetNext(ref position);
                CDrawingHandle second_handle = handle_list.GetNext(ref position);
                int offset = head_handle.GetCoord().x;
                float slope = (second_handle.GetCoord().y - first_handle.GetCoord().y) / ((float)(second_handle.GetCoord().x - first_handle.GetCoord().x));
                for (int i = 0; i < no_of_points; i++)
                {
                    // On reaching the second handle's x, moves to the next segment while handles
                    // remain; e.g. handles (0,10), (4,18), (10,6) give slope 2 then -2, so x 2
                    // maps to 14 and x 7 to 12.
                    if (second_handle.GetCoord().x == i + offset && position != null)
                    {
                        first_handle = second_handle;
                        second_handle = handle_list.GetNext(ref position);
                        slope = (second_handle.GetCoord().y - first_handle.GetCoord().y) / ((float)(second_handle.GetCoord().x - first_handle.GetCoord().x));
                    }
                    points[i].x = i + offset;
                    // The int cast truncates toward zero, and points that fall on a handle take
                    // the handle's exact coordinates instead.
                    points[i].y = (int)(slope * (points[i].x - first_handle.GetCoord().x)) + first_handle.GetCoord().y;
                    if (first_handle.GetCoord().x == i + offset)
                    {
                        points[i] = first_handle.GetCoord();
                    }
                    if (second_handle.GetCoord().x == i + offset)
                    {
                        points[i] = second_handle.GetCoord();
                    }
                }
            }

            //also need to take care of the rf line at the beginning and at the end
            //these parts may hold larger or smaller values, depending on 
            //the "x" placement of the handles

            //so interpolate the first handle all the way to the "end"
            //and interpolate the last handle all the way to the "end"
            //find the first two handles
            CDrawingHandle first_chandle = handle_list.GetHead();

            CDrawingHandle last_chandle = handle_list.GetTail();

            // Locates the head and tail by reference and steps one handle inward from each, giving
            // the pairs whose slopes extend the line outward; at least two handles are needed.
            POSITION<CDrawingHandle> first_pointer = handle_list.Find(first_chandle, delegate(CDrawingHandle a, CDrawingHandle b) { return a == b; });
            handle_list.GetNext(ref first_pointer); //skip the 1st handle
            CDrawingHandle second_fchandle = handle_list.GetNext(ref first_pointer);
            //find the last two handles
            POSITION<CDrawingHandle> last_pointer = handle_list.Find(last_chandle, delegate(CDrawingHandle a, CDrawingHandle b) { return a == b; });
            handle_list.GetPrev(ref last_pointer); //skip the last handle
            CDrawingHandle second_lchandle = handle_list.GetPrev(ref last_pointer);
            int first_x = first_chandle.GetCoord().x;
            int last_x = last_chandle.GetCoord().x;
            // The result is rebuilt with end_x + 1 entries so that index equals x; the copied
            // middle assumes points[0] sits at the head handle's x, and anything past end_x is cut
            // off.
            int final_x = end_x + 1;


            //re-initiate the points array to the new end_x
            CPoint[] temppoints = new CPoint[final_x];
            for (int i = 0; i < final_x; i++)
            {
                // Left of the head handle the first segment's slope is extended backwards; e.g.
                // handles (5,20) and (15,30) give slope 1, so x 2 gets 17.
                if (i < first_x)
                { //interpolate the 1st handle
                    float slope = (second_fchandle.GetCoord().y - first_chandle.GetCoord().y) / ((float)(second_fchandle.GetCoord().x - first_chandle.GetCoord().x));
                    temppoints[i].x = i;
                    temppoints[i].y = (int)(slope * (temppoints[i].x - first_chandle.GetCoord().x)) + first_chandle.GetCoord().y;
                }
                else if (i >= first_x && i <= last_x)
                {               //plug in the current values
                    temppoints[i] = points[i - first_x];
                }
                else
                {		//interpolate the last handle
                    //to find the slope we can use the last two handles
                    float slope = (last_chandle.GetCoord().y - second_lchandle.GetCoord().y) / ((float)(last_chandle.GetCoord().x - second_lchandle.GetCoord().x));
                    // Right of the tail handle the last segment's slope is carried forward from
                    // the next-to-last handle.
                    temppoints[i].x = i;
                    temppoints[i].y = (int)(slope * (temppoints[i].x - second_lchandle.GetCoord().x)) + second_lchandle.GetCoord().y;
                }
            }
            points = temppoints;
            no_of_points = final_x;
        }

        public bool InsideTierRect(CRect TierRect)
        {
            // Only the first point's y is tested, top inclusive and bottom exclusive; an empty
            // line is never inside.
            if (no_of_points > 0)
            {
                if (points[0].y >= TierRect.top &&
                     points[0].y < TierRect.bottom)
                {
                    return true;
                }
                else
                    return false;
            }
            else return false;
        }

        public class CDC
        {
            public CDC() { }
        }
    }
}
