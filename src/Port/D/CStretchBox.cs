/*
 * Models an editable four-sided box over an image. It holds horizontal edges, where the list head
 * is the top and the tail is the bottom, and vertical edges, where the head is the left and the
 * tail is the right. It also holds a list of lane positions spread between the sides. A box is
 * built by a Create overload or CreateFromTemplate; mouse handlers then divide screen points by
 * the zoom factor, hit-test the edge nearest within 10, and clamp and move handles. After a move
 * they roll back bad corner angles, check edges do not overlap and, outside auto mode, recompute
 * lanes. A temporary copy kept in p_temp_box receives several queries and lane edits until
 * UpdateFromTempBox copies it back.
 */
using System;

namespace CALTADEX.Port.D
{
    internal class CStretchBox
    {
        /// <summary>
        /// Result codes of the hit tests. CreateGrimaceHandle returns NOTHING, CORNER or
        /// NON_CORNER, and CaptureBoxGrimace returns NOTHING or one of the two MOVE codes.
        /// IsBoxGrimaceHandleCloseEnough passes on whatever the edge test produced, only comparing
        /// it with CORNER and NON_CORNER.
        /// </summary>
        public const int GEL_STRETCH_BOX_NOTHING = 0;
        public const int GEL_STRETCH_BOX_CORNER = 1;
        public const int GEL_STRETCH_BOX_NON_CORNER = 2;
        public const int GEL_STRETCH_BOX_ADD_HANDLE = 3;
        public const int GEL_STRETCH_BOX_MOVE_HORZ_EDGE = 4;
        public const int GEL_STRETCH_BOX_MOVE_VERT_EDGE = 5;

        /// <summary>
        /// Lane count requested at creation; copied into temp boxes but not otherwise read here.
        /// </summary>
        private int originalNumberLanes;
        /// <summary>
        /// Percentage of lane_width that a lane actually occupies; used when placing lane centres,
        /// in AddBoxLanes and in the too-thin test.
        /// </summary>
        private int percentage_width;
        /// <summary>
        /// Width of one lane slot. It is set to box width divided by lane count at creation, to the
        /// template width, or in MoveLanes to the narrowest per-lane width found along the box
        /// height.
        /// </summary>
        private float lane_width;
        /// <summary>
        /// Set on copies made by the copy constructor and cleared by UpdateFromTempBox and
        /// ClearCapturedHandles; CheckToDrawLane reads it on the temp box.
        /// </summary>
        private bool temp;
        /// <summary>
        /// Number given to the first lane by AddBoxLanes; later lanes count up from it.
        /// </summary>
        private int start_number;
        private bool bALF;
        /// <summary>
        /// Edge picked by CaptureBoxGrimace; MoveEdgeOfStretchBox, FindEdgeLimits and
        /// CheckIfCornerAnglesOK read it, so a capture must come before an edge move.
        /// </summary>
        private CBoxGrimace pCapturedGrimace;
        /// <summary>
        /// Last mouse position in image coordinates during an edge drag; each edge move shifts by
        /// the difference from it and then stores the new clamped point.
        /// </summary>
        private CPoint starting_mouse_point;
        /// <summary>
        /// Optional working copy; FindLaneBendLimit, AddNewLane, UpdateAuditStringForDelete and
        /// FindTopAndBottom forward to it while it is set.
        /// </summary>
        private CStretchBox p_temp_box;
        private bool bAuto;
        /// <summary>
        /// Comma-separated record of lane additions and deletions, built by AddNewLane and
        /// UpdateAuditStringForDelete.
        /// </summary>
        private string auditString;

        public void SetTempBox(CStretchBox p_box)
        {
            this.p_temp_box = p_box;
        }

        public CStretchBox GetTempBox()
        {
            return this.p_temp_box;
        }

        public bool GetALF()
        {
            return this.bALF;
        }

        public int GetStartNumber()
        {
            return this.start_number;
        }

        public void SetStartNumber(int new_val)
        {
            this.start_number = new_val;
        }

        public void SetTemp(bool new_val)
        {
            this.temp = new_val;
        }

        public bool IsAuto()
        {
            return bAuto;
        }

        /// <summary>
        /// Edges are stored in order; code throughout takes the head and tail of each list as the
        /// outer sides, so insertion order matters.
        /// </summary>
        private CList<CBoxGrimace> vertical_grimace_list = new();
        private CList<CBoxGrimace> horizontal_grimace_list = new();
        /// <summary>
        /// Lane start points are stored transposed: x holds the top y coordinate and y holds the
        /// lane centre x coordinate.
        /// </summary>
        private CList<CBoxLane> lane_list = new();

        public CStretchBox()
        {
            this.temp = false;
            this.bALF = false;
            this.bAuto = false;
            this.pCapturedGrimace = null;
            this.p_temp_box = null;
            this.auditString = "";
        }

        /// <summary>
        /// Deep copy used as a working box; the lists start empty from their initialisers, so
        /// UpdateStretchBox fills them without duplicates.
        /// </summary>
        public CStretchBox(CStretchBox p_original_box)
        {
            UpdateStretchBox(p_original_box);
            this.temp = true;
            this.p_temp_box = null;
            this.pCapturedGrimace = null;
        }

        /// <summary>
        /// Copies scalar settings and appends copies of every edge and lane from the source. It
        /// appends without clearing, so callers reusing a box must empty the three lists first, as
        /// UpdateFromTempBox does. The temp flag, temp box, capture and drag start point are not
        /// copied.
        /// </summary>
        public void UpdateStretchBox(CStretchBox p_original_box)
        {
            bALF = p_original_box.bALF;
            bAuto = p_original_box.bAuto;
            this.lane_width = p_original_box.lane_width;
            this.start_number = p_original_box.start_number;
            this.percentage_width = p_original_box.percentage_width;
            this.originalNumberLanes = p_original_box.originalNumberLanes;
            this.auditString = p_original_box.auditString;

            CBoxGrimace p_new_grimace;

            POSITION<CBoxGrimace> pos;
            // Each edge is cloned through the CBoxGrimace copy constructor and added in the same
            // order, so the head and tail roles survive the copy.
            pos = p_original_box.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                p_new_grimace = new CBoxGrimace(p_original_box.horizontal_grimace_list.GetNext(ref pos));
                this.horizontal_grimace_list.AddTail(p_new_grimace);
            }

            pos = p_original_box.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                p_new_grimace = new CBoxGrimace(p_original_box.vertical_grimace_list.GetNext(ref pos));
                this.vertical_grimace_list.AddTail(p_new_grimace);
            }

            CBoxLane p_new_lane;

            POSITION<CBoxLane> lpos;
            lpos = p_original_box.lane_list.GetHeadPosition();
            while (lpos != null)
            {
                p_new_lane = new CBoxLane(p_original_box.lane_list.GetNext(ref lpos));
                this.lane_list.AddTail(p_new_lane);
            }
        }

        /// <summary>
        /// Drops the working copy; any edits made on it are discarded.
        /// </summary>
        public void RemoveTempBox()
        {
            if (this.p_temp_box != null)
            {
                this.p_temp_box = null;
            }
        }

        /// <summary>
        /// Commits the working copy into this box. If this box has no horizontal edges it returns
        /// at once and the copy stays attached.
        /// </summary>
        public void UpdateFromTempBox()
        {
            if (this.horizontal_grimace_list.IsEmpty() == true)
            {
                return;
            }

            if (this.p_temp_box != null)
            {
                // Lists are emptied first because UpdateStretchBox only appends; without this the
                // box would hold both old and new edges.
                this.horizontal_grimace_list.RemoveAll();
                this.vertical_grimace_list.RemoveAll();
                this.lane_list.RemoveAll();

                this.UpdateStretchBox(this.p_temp_box);
                this.p_temp_box = null;
                this.temp = false;
            }
        }

        /// <summary>
        /// Builds a box from a drag rectangle given in screen coordinates, with straight edges and
        /// evenly spread lanes. Unlike the corner overload it does not call MoveLanes.
        /// </summary>
        public bool Create(CPoint start_point, CPoint end_point, double zoom_factor, int no_of_new_lanes, int percent, int cur_lane_number)
        {
            this.start_number = cur_lane_number;
            this.percentage_width = percent;
            this.originalNumberLanes = no_of_new_lanes;

            CPoint p_start_point;
            // Screen to image coordinates by dividing by the zoom and truncating; with zoom 2, a
            // start of (101, 40) becomes (50, 20).
            p_start_point.x = (int)(start_point.x / zoom_factor);
            p_start_point.y = (int)(start_point.y / zoom_factor);

            CPoint p_end_point;
            p_end_point.x = (int)(end_point.x / zoom_factor);
            p_end_point.y = (int)(end_point.y / zoom_factor);

            int tmp;
            // Normalises the corners so that start is the top-left and end the bottom-right
            // whatever direction the user dragged.
            if (p_end_point.x < p_start_point.x)
            {
                tmp = p_start_point.x;
                p_start_point.x = p_end_point.x;
                p_end_point.x = tmp;
            }
            if (p_end_point.y < p_start_point.y)
            {
                tmp = p_start_point.y;
                p_start_point.y = p_end_point.y;
                p_end_point.y = tmp;
            }

            CBoxGrimace p_new_grimace;
            // A horizontal edge is built from two equal y values and its x span; the vertical
            // edges below use the same shape with x and y exchanged.
            p_new_grimace = new CBoxGrimace(p_start_point.y, p_start_point.y, p_start_point.x, p_end_point.x);
            this.horizontal_grimace_list.AddTail(p_new_grimace);  //start
            p_new_grimace = new CBoxGrimace(p_end_point.y, p_end_point.y, p_start_point.x, p_end_point.x);
            this.horizontal_grimace_list.AddTail(p_new_grimace);  //end

            p_new_grimace = new CBoxGrimace(p_start_point.x, p_start_point.x, p_start_point.y, p_end_point.y);
            this.vertical_grimace_list.AddTail(p_new_grimace);  //start
            p_new_grimace = new CBoxGrimace(p_end_point.x, p_end_point.x, p_start_point.y, p_end_point.y);
            this.vertical_grimace_list.AddTail(p_new_grimace);  //end

            // Slot width per lane; a box 100 wide with 4 lanes gives 25.0.
            this.lane_width = (p_end_point.x - p_start_point.x) / (float)no_of_new_lanes;

            // Occupied lane width, truncated and then made even by dropping an odd remainder. At
            // 25.0 and 80 percent this gives 20; a result of 21 would become 20.
            int a_lane_width = (int)(this.lane_width * this.percentage_width / 100f);
            a_lane_width -= a_lane_width % 2;

            CPoint p_lane_start;
            // The lane start stores the top y in x; the centre x goes into y below.
            p_lane_start.x = p_start_point.y;
            CBoxLane p_new_lane;
            // Length counts both end rows, so rows 20 to 119 give 100.
            int lane_length = p_end_point.y - p_start_point.y + 1;

            if (no_of_new_lanes > 1)
            {
                // Spaces centres so the first lane's left edge touches the left side and the last
                // lane's right edge touches the right side. With width 100, lane width 20 and 4
                // lanes, the gap is 80 / 3 = 26.67.
                float inter_lane_gap = (p_end_point.x - p_start_point.x - a_lane_width) / (float)(no_of_new_lanes - 1);

                for (int lane_count = 0; lane_count < no_of_new_lanes; lane_count++)
                {
                    // Adding 0.5 before truncating rounds to the nearest pixel. Continuing the
                    // example, offsets are 10, 37, 63 and 90, then the box's left x is added.
                    p_lane_start.y = (int)((float)a_lane_width / 2 + lane_count * inter_lane_gap + 0.5) + p_start_point.x;

                    p_new_lane = new CBoxLane(p_lane_start, lane_length);
                    this.lane_list.AddTail(p_new_lane);
                }
            }
            else
            {
                // Any count below two reaches this branch, which adds exactly one lane centred on
                // the slot; for a width of 100 the centre sits 50 past the left side.
                p_lane_start.y = (int)(this.lane_width / 2.0) + p_start_point.x;
                p_new_lane = new CBoxLane(p_lane_start, lane_length);
                this.lane_list.AddTail(p_new_lane);
            }

            return true;
        }

        /// <summary>
        /// Builds a box from four image-coordinate points used as given, with no zoom scaling.
        /// Points 0 and 1 lie on the first horizontal edge and 2 and 3 on the second. Points 0 and
        /// 2 lie on the first vertical edge and 1 and 3 on the second, so edges may slope.
        /// </summary>
        public bool Create(CArray<CPoint> corner_points, int no_of_new_lanes, int percent, int cur_lane_number)
        {
            this.start_number = cur_lane_number;
            this.percentage_width = percent;
            this.originalNumberLanes = no_of_new_lanes;

            CBoxGrimace p_new_grimace;
            p_new_grimace = new CBoxGrimace(corner_points[0].y, corner_points[1].y, corner_points[0].x, corner_points[1].x);
            this.horizontal_grimace_list.AddTail(p_new_grimace);  //start
            p_new_grimace = new CBoxGrimace(corner_points[2].y, corner_points[3].y, corner_points[2].x, corner_points[3].x);
            this.horizontal_grimace_list.AddTail(p_new_grimace);  //end

            p_new_grimace = new CBoxGrimace(corner_points[0].x, corner_points[2].x, corner_points[0].y, corner_points[2].y);
            this.vertical_grimace_list.AddTail(p_new_grimace);  //start
            p_new_grimace = new CBoxGrimace(corner_points[1].x, corner_points[3].x, corner_points[1].y, corner_points[3].y);
            this.vertical_grimace_list.AddTail(p_new_grimace);  //end

            // Slot width is measured along the first horizontal edge only, from point 0 to point
            // 1.
            this.lane_width = (corner_points[1].x - corner_points[0].x) / (float)no_of_new_lanes;

            int a_lane_width = (int)(this.lane_width * this.percentage_width / 100f);
            a_lane_width -= a_lane_width % 2;

            CPoint p_lane_start;
            p_lane_start.x = corner_points[0].y;
            CBoxLane p_new_lane;
            // Lane length comes from the vertical span between points 0 and 2.
            int lane_length = corner_points[2].y - corner_points[0].y + 1;

            if (no_of_new_lanes > 1)
            {
                float inter_lane_gap = (corner_points[1].x - corner_points[0].x - a_lane_width) / (float)(no_of_new_lanes - 1);

                for (int lane_count = 0; lane_count < no_of_new_lanes; lane_count++)
                {
                    p_lane_start.y = (int)((float)a_lane_width / 2 + lane_count * inter_lane_gap + 0.5) + corner_points[0].x;
                    p_new_lane = new CBoxLane(p_lane_start, lane_length);
                    this.lane_list.AddTail(p_new_lane);
                }
            }
            else
            {
                p_lane_start.y = (int)(this.lane_width / 2.0) + corner_points[0].x;
                p_new_lane = new CBoxLane(p_lane_start, lane_length);
                this.lane_list.AddTail(p_new_lane);
            }

            // Unlike the drag overload, lanes are refitted at once so they follow possibly sloped
            // edges.
            this.MoveLanes();
            return true;
        }

        /// <summary>
        /// Handle proximity test. It first checks that the first horizontal edge's start lies
        /// inside the image rectangle. It then finds the horizontal edge whose handle is nearest
        /// below 10 and re-queries that edge with the fourth argument true. Unless that answer is
        /// NON_CORNER, it repeats the process on the vertical edges in transposed coordinates. The
        /// code returned is whatever the most recent edge query produced.
        /// </summary>
        public int IsBoxGrimaceHandleCloseEnough(CPoint mouse_point, double zoom_factor, CRect SplitterImageRect)
        {
            if (this.horizontal_grimace_list.IsEmpty() == true)
            {
                return (GEL_STRETCH_BOX_NOTHING);
            }
            POSITION<CBoxGrimace> pos = this.horizontal_grimace_list.GetHeadPosition();
            CPoint p_test_point = this.horizontal_grimace_list.GetNext(ref pos).GetStartPoint();
            if (!SplitterImageRect.PtInRect(p_test_point))
            {
                return GEL_STRETCH_BOX_NOTHING;
            }
            int res = 0;
            // 10 acts as the capture radius: only hits reporting a smaller distance replace the
            // current best.
            int temp_distance, min_distance = 10;
            temp_distance = min_distance;
            CBoxGrimace pCapGrim, pTempGrim = null;

            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                pCapGrim = this.horizontal_grimace_list.GetNext(ref pos);
                res = pCapGrim.IsHandleCloseEnough(mouse_point, zoom_factor, zoom_factor, false, ref temp_distance, false);
                if ((res != 0) && (temp_distance < min_distance))
                {
                    pTempGrim = pCapGrim;
                    min_distance = temp_distance;
                }
            }

            if (pTempGrim != null)
            {
                temp_distance = 10;
                res = pTempGrim.IsHandleCloseEnough(mouse_point, zoom_factor, zoom_factor, true, ref temp_distance, false);
            }

            temp_distance = min_distance = 10;
            pTempGrim = null;

            if (res != GEL_STRETCH_BOX_NON_CORNER)
            {
                // Whether the horizontal pass ended on CORNER is forwarded to every vertical query
                // as its last argument.
                bool bThisIsTheTop = (res == GEL_STRETCH_BOX_CORNER);

                CPoint p;
                // Vertical edges are stored transposed, so the mouse point's x and y are swapped
                // before they are tested.
                p.y = mouse_point.x;
                p.x = mouse_point.y;

                pos = this.vertical_grimace_list.GetHeadPosition();
                while (pos != null)
                {
                    pCapGrim = this.vertical_grimace_list.GetNext(ref pos);
                    res = pCapGrim.IsHandleCloseEnough(p, zoom_factor, zoom_factor, false, ref temp_distance, bThisIsTheTop);
                    if ((res != 0) && (temp_distance < min_distance))
                    {
                        pTempGrim = pCapGrim;
                        min_distance = temp_distance;
                    }
                }
                if (pTempGrim != null)
                {
                    temp_distance = 10;
                    res = pTempGrim.IsHandleCloseEnough(p, zoom_factor, zoom_factor, true, ref temp_distance, bThisIsTheTop);
                }
            }

            return res;
        }

        /// <summary>
        /// Adds a handle to the edge nearest the mouse. The nearest edge is found by
        /// DistanceToPoint below 10, and ties go to the earlier edge, with horizontal edges scanned
        /// first. When bALF is set no search runs and the result is NOTHING. When bJustTesting is
        /// set the edge only reports whether it would accept, and lanes are left untouched.
        /// </summary>
        public int CreateGrimaceHandle(CPoint mouse_point, double zoom_factor, CRect SplitterImageRect, bool bJustTesting)
        {
            // Auto mode empties the vertical list, so an empty vertical list is accepted only when
            // bAuto is set.
            if ((this.horizontal_grimace_list.IsEmpty() == true) ||
                ((this.vertical_grimace_list.IsEmpty() == true) && !this.bAuto))
            {
                return GEL_STRETCH_BOX_NOTHING;
            }
            POSITION<CBoxGrimace> pos = this.horizontal_grimace_list.GetHeadPosition();
            CPoint p_test_point = this.horizontal_grimace_list.GetNext(ref pos).GetStartPoint();
            if (!SplitterImageRect.PtInRect(p_test_point))
            {
                return GEL_STRETCH_BOX_NOTHING;
            }

            bool found = false, vertical = false;
            long temp_distance, min_distance = 10;

            CPoint p;
            p.y = mouse_point.x;
            p.x = mouse_point.y;

            CBoxGrimace p_grimace_test = null, p_min_grimace = null;

            bool flag;
            if (!this.bALF)
            {
                POSITION<CBoxGrimace> pos2 = this.horizontal_grimace_list.GetHeadPosition();
                while (pos2 != null)
                {
                    p_grimace_test = this.horizontal_grimace_list.GetNext(ref pos2);
                    temp_distance = p_grimace_test.DistanceToPoint(mouse_point, zoom_factor, zoom_factor);
                    if (temp_distance < min_distance)
                    {
                        min_distance = temp_distance;
                        p_min_grimace = p_grimace_test;
                        found = true;
                    }
                }

                pos2 = this.vertical_grimace_list.GetHeadPosition();
                while (pos2 != null)
                {
                    p_grimace_test = this.vertical_grimace_list.GetNext(ref pos2);
                    temp_distance = p_grimace_test.DistanceToPoint(p, zoom_factor, zoom_factor);
                    if (temp_distance < min_distance)
                    {
                        min_distance = temp_distance;
                        p_min_grimace = p_grimace_test;
                        found = true;
                        // Once a vertical edge wins, later candidates are also vertical, so the
                        // flag cannot wrongly stay set for a horizontal winner.
                        vertical = true;
                    }
                }
            }

            flag = false;
            if (found)
            {
                if (vertical)
                {
                    flag = p_min_grimace.AddHandleToGrimace(p, zoom_factor, zoom_factor, bJustTesting);
                    if (flag && !bJustTesting)
                    {
                        // A new handle on a side also adds one to every lane, keeping lane handle
                        // counts in step with what GetNoLaneHandles counts on the sides.
                        this.AddHandlesToLanes();
                    }
                }
                else
                {
                    flag = p_min_grimace.AddHandleToGrimace(mouse_point, zoom_factor, zoom_factor, bJustTesting);
                }
                if (flag)
                {
                    // CORNER is returned when the edge accepted the handle, NON_CORNER when an
                    // edge was near but refused it.
                    return (GEL_STRETCH_BOX_CORNER);
                }
                return (GEL_STRETCH_BOX_NON_CORNER);
            }
            return GEL_STRETCH_BOX_NOTHING;
        }

        public void AddHandlesToLanes()
        {
            POSITION<CBoxLane> lpos;
            lpos = this.lane_list.GetHeadPosition();
            while (lpos != null)
            {
                this.lane_list.GetNext(ref lpos).AddHandle();
            }
        }

        /// <summary>
        /// Drags captured handles. The mouse point is converted to image coordinates and clamped by
        /// FindLimits, then moved on each horizontal edge. Unless bALF is set and nothing moved, it
        /// is moved on the vertical edges too. Optionally the corner angles are checked and rolled
        /// back. The horizontal ends are snapped to the outer sides, overlaps are checked on both
        /// lists, and lanes are refitted when not in auto mode.
        /// </summary>
        public void MoveStretchBox(CPoint mouse_point, double zoom_factor, CRect SplitterImageRect, bool edited, bool bCheckAngles)
        {
            if ((this.horizontal_grimace_list.IsEmpty() == true) ||
                ((this.vertical_grimace_list.IsEmpty() == true) && !this.bAuto))
            {
                return;
            }

            // re-map mouse points
            CPoint a_mouse_point;
            a_mouse_point.x = (int)(mouse_point.x / zoom_factor);
            a_mouse_point.y = (int)(mouse_point.y / zoom_factor);

            this.FindLimits(ref a_mouse_point);

            CBoxGrimace pFirstHorizGrimace = this.horizontal_grimace_list.GetHead();
            CBoxGrimace pLastHorizGrimace = this.horizontal_grimace_list.GetTail();

            bool bKeepTop = false;
            bool moved = false;
            CBoxGrimace pHorizGrimaceCap = null, pVertGrimaceCap = null, pTmpGrimaceCap = null;

            POSITION<CBoxGrimace> pos;
            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                pHorizGrimaceCap = this.horizontal_grimace_list.GetNext(ref pos);

                // Every horizontal edge is offered the point; only those holding a captured handle
                // are expected to report a move.
                bool current_moved = pHorizGrimaceCap.MoveCapturedHandle(a_mouse_point, !this.bALF, true, edited, this.bAuto, this.bALF, true);

                // bKeepTop ends true only if the top edge moved and the bottom edge did not; if
                // both move, the bottom is visited later and resets it to false.
                if (current_moved && pHorizGrimaceCap == pFirstHorizGrimace)
                {
                    bKeepTop = true;
                }
                if (current_moved && pHorizGrimaceCap == pLastHorizGrimace)
                {
                    bKeepTop = false;
                }
                if (current_moved)
                {
                    moved = true;
                }
            }

            // With bALF set and no horizontal handle moved, the vertical edges and later checks
            // are skipped entirely.
            if (!moved && this.bALF)
            {
                return;
            }
            CPoint p;
            p.y = a_mouse_point.x;
            p.x = a_mouse_point.y;

            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                pVertGrimaceCap = this.vertical_grimace_list.GetNext(ref pos);
                pVertGrimaceCap.MoveCapturedHandle(p, true, !this.bALF, edited, this.bAuto, this.bALF, bKeepTop);
            }

            if (bCheckAngles)
            {
                // Runs before the ends are snapped, so a rejected move is reverted before the
                // horizontal edges realign to the sides.
                this.CheckIfCornerAnglesOK();
            }

            POSITION<CBoxGrimace> subPos;

            int temp;

            if (this.vertical_grimace_list.GetCount() != 0)
            {
                CBoxGrimace pFirstVertGrimace = this.vertical_grimace_list.GetHead();
                CBoxGrimace pLastVertGrimace = this.vertical_grimace_list.GetTail();

                // Pins each horizontal edge's end handles to the left and right sides, keeping the
                // box closed after a side handle moved.
                subPos = this.horizontal_grimace_list.GetHeadPosition();
                while (subPos != null)
                {
                    pHorizGrimaceCap = this.horizontal_grimace_list.GetNext(ref subPos);
                    pHorizGrimaceCap.MoveEndHandles(pFirstVertGrimace, pLastVertGrimace, false);
                }
            }

            pTmpGrimaceCap = null;
            CBoxGrimace pNextGrimace = null;
            subPos = this.horizontal_grimace_list.GetHeadPosition();
            while (subPos != null)
            {
                pHorizGrimaceCap = this.horizontal_grimace_list.GetNext(ref subPos);
                // Each edge is checked against its predecessor and successor in list order; the
                // head gets a null previous and the tail a null next.
                if (subPos != null)
                {
                    pNextGrimace = this.horizontal_grimace_list.GetAt(subPos);
                }
                else
                {
                    pNextGrimace = null;
                }
                pHorizGrimaceCap.CheckSplinesDoNotOverlap(pTmpGrimaceCap, pNextGrimace, SplitterImageRect);
                pTmpGrimaceCap = pHorizGrimaceCap;
            }

            // Rectangle transposed to match the vertical edges' swapped coordinates; CRect is a
            // value type here, so only this method's copy changes.
            temp = SplitterImageRect.bottom;
            SplitterImageRect.bottom = SplitterImageRect.right;
            SplitterImageRect.right = temp;

            temp = SplitterImageRect.top;
            SplitterImageRect.top = SplitterImageRect.left;
            SplitterImageRect.left = temp;

            pTmpGrimaceCap = null;

            subPos = this.vertical_grimace_list.GetHeadPosition();
            while (subPos != null)
            {
                pVertGrimaceCap = this.vertical_grimace_list.GetNext(ref subPos);
                if (subPos != null)
                {
                    pNextGrimace = this.vertical_grimace_list.GetAt(subPos);
                }
                else
                {
                    pNextGrimace = null;
                }
                pVertGrimaceCap.CheckSplinesDoNotOverlap(pTmpGrimaceCap, pNextGrimace, SplitterImageRect);
                pTmpGrimaceCap = pVertGrimaceCap;
            }

            // In auto mode lanes are not refitted to the edges.
            if (!this.bAuto)
            {
                this.MoveLanes();
            }
        }

        /// <summary>
        /// Clamps a point in image coordinates by letting each edge restrict it against its
        /// neighbours. It passes through the horizontal edges first, then swaps x and y for the
        /// vertical edges, and swaps back at the end so the caller sees normal coordinates.
        /// </summary>
        public void FindLimits(ref CPoint mouse_point)
        {
            if ((this.horizontal_grimace_list.IsEmpty() == true) ||
                ((this.vertical_grimace_list.IsEmpty() == true) && !this.bAuto))
            {
                return;
            }

            CBoxGrimace pTmpGrimaceCap = null;
            CBoxGrimace pNextGrimace = null;

            POSITION<CBoxGrimace> subPos;
            subPos = this.horizontal_grimace_list.GetHeadPosition();
            while (subPos != null)
            {
                // Each horizontal edge receives the previous edge visited and the one after it,
                // with null at either end of the list.
                CBoxGrimace pHorizGrimaceCap = this.horizontal_grimace_list.GetNext(ref subPos);
                if (subPos != null)
                {
                    pNextGrimace = this.horizontal_grimace_list.GetAt(subPos);
                }
                else
                {
                    pNextGrimace = null;
                }
                pHorizGrimaceCap.FindLimits(ref mouse_point, pTmpGrimaceCap, pNextGrimace);
                pTmpGrimaceCap = pHorizGrimaceCap;
            }

            // Transpose so the vertical edges, stored with x and y exchanged, can apply their
            // limits.
            int temp_val = mouse_point.x;
            mouse_point.x = mouse_point.y;
            mouse_point.y = temp_val;

            pNextGrimace = null;
            pTmpGrimaceCap = null;

            subPos = this.vertical_grimace_list.GetHeadPosition();
            while (subPos != null)
            {
                // Vertical edges are clamped in transposed coordinates, each receiving the
                // previously visited vertical edge as its lower neighbour.
                CBoxGrimace pVertGrimaceCap = this.vertical_grimace_list.GetNext(ref subPos);
                if (subPos != null)
                {
                    pNextGrimace = this.horizontal_grimace_list.GetAt(subPos);
                }
                else
                {
                    pNextGrimace = null;
                }
                pVertGrimaceCap.FindLimits(ref mouse_point, pTmpGrimaceCap, pNextGrimace);
                pTmpGrimaceCap = pVertGrimaceCap;
            }

            temp_val = mouse_point.x;
            mouse_point.x = mouse_point.y;
            mouse_point.y = temp_val;
        }

        /// <summary>
        /// Rejects a move that bends any corner too far. The four outer edges each report two
        /// angles, combined per corner with signs suited to each edge's orientation, and any
        /// combination beyond π/4 radians (45 degrees) fails. On failure every edge's captured
        /// handle is moved back, and so are the handles of the captured edge. In auto mode there
        /// are no vertical edges and it returns at once.
        /// </summary>
        public void CheckIfCornerAnglesOK()
        {
            if (this.vertical_grimace_list.GetCount() == 0)
            {
                return;
            }

            CBoxGrimace pBoxLids1, pBoxLids2, pBoxLids3, pBoxLids4;
            pBoxLids1 = this.horizontal_grimace_list.GetHead();
            pBoxLids2 = this.horizontal_grimace_list.GetTail();
            pBoxLids3 = this.vertical_grimace_list.GetHead();
            pBoxLids4 = this.vertical_grimace_list.GetTail();
            float pt0, pb0;
            pBoxLids1.GetCornerAngles(out pt0, out pb0);
            float pt1, pb1;
            pBoxLids2.GetCornerAngles(out pt1, out pb1);
            float pt3, pb3;
            pBoxLids3.GetCornerAngles(out pt3, out pb3);
            float pt4, pb4;
            pBoxLids4.GetCornerAngles(out pt4, out pb4);
            float max_angle = (float)Math.PI / 4.0f;

            bool angles_ok = true;

            // Top-left corner combines the top edge's first angle with the left edge's first; for
            // example 0.5 + 0.4 = 0.9 exceeds 0.785 and fails.
            if (Math.Abs(pt0 + pt3) > max_angle)
                angles_ok = false;
            // Remaining lines pair the top's second angle with the right side's first, the
            // bottom's first with the left side's second, and the bottom's second with the right
            // side's second.
            if (Math.Abs(pb0 - pt4) > max_angle)
                angles_ok = false;
            if (Math.Abs(-pt1 + pb3) > max_angle)
                angles_ok = false;
            if (Math.Abs(-pb1 - pb4) > max_angle)
                angles_ok = false;

            if (!angles_ok)
            {
                POSITION<CBoxGrimace> pos;
                pos = this.horizontal_grimace_list.GetHeadPosition();
                while (pos != null)
                {
                    this.horizontal_grimace_list.GetNext(ref pos).MoveCapturedHandleBack();
                }
                pos = this.vertical_grimace_list.GetHeadPosition();
                while (pos != null)
                {
                    this.vertical_grimace_list.GetNext(ref pos).MoveCapturedHandleBack();
                }
                if (this.pCapturedGrimace != null)
                {
                    this.pCapturedGrimace.MoveHandlesBack();
                }
            }
        }

        /// <summary>
        /// Releases each edge's captured handle at the end of a drag and clears the temp flag;
        /// pCapturedGrimace itself is left as is.
        /// </summary>
        public void ClearCapturedHandles()
        {
            if ((this.horizontal_grimace_list.IsEmpty() == true) ||
                ((this.vertical_grimace_list.IsEmpty() == true) && !this.bAuto))
            {
                return;
            }

            POSITION<CBoxGrimace> pos;
            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                this.horizontal_grimace_list.GetNext(ref pos).ClearCapturedHandle();
            }
            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                this.vertical_grimace_list.GetNext(ref pos).ClearCapturedHandle();
            }
            this.temp = false;
        }

        /// <summary>
        /// Refits each lane to the current edges. Lane ends come from the top and bottom edges via
        /// GetLaneCentre. Any extra handles on the left and right sides are converted into interior
        /// positions for the lane, sorted by x and handed to the lane with its ends.
        /// </summary>
        public void MoveLanes()
        {

            if ((this.horizontal_grimace_list.IsEmpty() == true) ||
                ((this.vertical_grimace_list.IsEmpty() == true) && !this.bAuto))
            {
                return;
            }

            CBoxGrimace pTopGrimace = this.horizontal_grimace_list.GetHead();
            CBoxGrimace pBottomGrimace = this.horizontal_grimace_list.GetTail();

            CBoxGrimace pLeftGrimace = this.vertical_grimace_list.GetHead();
            CBoxGrimace pRightGrimace = this.vertical_grimace_list.GetTail();

            CPoint p_top_point, p_bottom_point;

            // The lane's index and the total lane count drive GetLaneCentre, so lane list order
            // sets left-to-right position.
            int new_total_lanes = this.lane_list.GetCount();
            int lane_number = 0;

            CBoxLane lane;

            CPoint[] p_new_handle_positions = null;

            // One shared buffer sized by the extra side handles is reused for every lane. It stays
            // null when the sides have only their end handles.
            int no_of_new_handles = this.GetNoLaneHandles();
            if (no_of_new_handles != 0)
            {
                p_new_handle_positions = new CPoint[no_of_new_handles];
            }

            // Not reset per lane, so lane_width ends as the smallest value found over all lanes'
            // row scans.
            float min_width = float.MaxValue;

            POSITION<CBoxLane> pos;
            pos = this.lane_list.GetHeadPosition();
            while (pos != null)
            {
                lane = this.lane_list.GetNext(ref pos);

                p_top_point = pTopGrimace.GetLaneCentre(lane_number, new_total_lanes, this.percentage_width);
                p_bottom_point = pBottomGrimace.GetLaneCentre(lane_number, new_total_lanes, this.percentage_width);

                // Rows counted inclusively between the lane's top and bottom points, also passed
                // to the side edges as the scan length.
                int max_distance_between_handles = p_bottom_point.y - p_top_point.y + 1;

                if (!bALF)
                {
                    float temp_width;
                    int left_distance_from_yvalue, right_distance_from_yvalue;
                    // Walks every row, dividing the gap between the sides by the lane count. Sides
                    // at 10 and 110 with 4 lanes give 25, and the narrowest row sets the width.
                    for (int c1 = 1; c1 <= max_distance_between_handles; c1++)
                    {
                        left_distance_from_yvalue = pLeftGrimace.GetYVal(c1, max_distance_between_handles);
                        temp_width = (pRightGrimace.GetYVal(c1, max_distance_between_handles) - left_distance_from_yvalue) /
                                     (float)new_total_lanes;
                        if (temp_width < min_width)
                        {
                            min_width = temp_width;
                        }
                    }
                    lane_width = min_width;
                }

                // Reset per lane and passed by reference to both side edges, so the right side's
                // call continues from the count the left side's call leaves.
                int no_of_new_handles_to_extend_lane = 0;

                pLeftGrimace.GetNewHandlePositions(ref no_of_new_handles_to_extend_lane, p_new_handle_positions,
                    max_distance_between_handles, pRightGrimace, lane_number, new_total_lanes, p_top_point.y, this.percentage_width);
                pRightGrimace.GetNewHandlePositions(ref no_of_new_handles_to_extend_lane, p_new_handle_positions,
                    max_distance_between_handles, pLeftGrimace, lane_number, new_total_lanes, p_top_point.y, this.percentage_width);

                this.SortNewHandlePositions(p_new_handle_positions, no_of_new_handles);

                lane.SetHandlePositions(p_top_point, p_bottom_point, p_new_handle_positions);

                lane_number++;
            }
        }

        public CPoint GetTopLaneCentre(int lane_number, int no_of_lanes, int new_percentage_width)
        {
            CPoint a_point = new(-1, -1);
            if (this.horizontal_grimace_list.IsEmpty() == true)
            {
                return a_point;
            }
            CBoxGrimace pTopGrimace = this.horizontal_grimace_list.GetHead();
            if (pTopGrimace != null)
            {
                a_point = pTopGrimace.GetLaneCentre(lane_number, no_of_lanes, new_percentage_width);
            }
            return a_point;
        }

        public CPoint GetBottomLaneCentre(int lane_number, int no_of_lanes, int new_percentage_width)
        {
            CPoint a_point = new(-1, -1);
            if (this.horizontal_grimace_list.IsEmpty() == true)
            {
                return a_point;
            }
            CBoxGrimace pBottomGrimace = this.horizontal_grimace_list.GetTail();
            if (pBottomGrimace != null)
            {
                a_point = pBottomGrimace.GetLaneCentre(lane_number, no_of_lanes, new_percentage_width);
            }
            return a_point;
        }

        /// <summary>
        /// Counts handles beyond the two ends on every vertical edge. Sides with 2 and 4 handles
        /// give 0 + 2 = 2, and an empty vertical list gives 0.
        /// </summary>
        public int GetNoLaneHandles()
        {
            int no_of_new_handles_to_extend_lane = 0;

            if (this.vertical_grimace_list.IsEmpty() == true)
            {
                return no_of_new_handles_to_extend_lane;
            }
            CBoxGrimace p_grimace;
            POSITION<CBoxGrimace> pos;
            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                p_grimace = this.vertical_grimace_list.GetNext(ref pos);
                no_of_new_handles_to_extend_lane += p_grimace.GetNoHandles() - 2;
            }
            return no_of_new_handles_to_extend_lane;
        }

        /// <summary>
        /// Insertion sort of the first no_of_extra_handles points by x, carrying y with each point.
        /// The strict comparison keeps equal x values in their original order, so (5,1), (2,7),
        /// (5,3) becomes (2,7), (5,1), (5,3). A count below two leaves the array untouched,
        /// including a null array.
        /// </summary>
        public void SortNewHandlePositions(CPoint[] new_handle_positions, int no_of_extra_handles)
        {
            int i, j, key;

            //Sort in x order:
            for (i = 1; i < no_of_extra_handles; i++)
            {
                key = new_handle_positions[i].x;
                int key2 = new_handle_positions[i].y;
                j = i - 1;
                while ((j >= 0) && (new_handle_positions[j].x > key))
                {
                    new_handle_positions[j + 1].x = new_handle_positions[j].x;
                    new_handle_positions[j + 1].y = new_handle_positions[j].y;
                    j = j - 1;
                }
                new_handle_positions[j + 1].x = key;
                new_handle_positions[j + 1].y = key2;
            }
        }

        /// <summary>
        /// Turns the box lanes into a chain of Lane objects linked with SetNext, numbered
        /// consecutively from start_number. Each gets the same width: slot width times the
        /// percentage over 100, truncated, so 25.0 at 80 percent gives 20. p_first_lane is set only
        /// when at least one lane exists. The lane count is returned.
        /// </summary>
        public int AddBoxLanes(ref Lane p_first_lane, int nNumberOfChannels)
        {
            int current_number = this.start_number;
            int width = (int)(this.lane_width * this.percentage_width / 100);

            Lane p_new_lane = null;
            Lane p_prev_lane = null;
            CBoxLane a_box_lane = null;

            POSITION<CBoxLane> pos;
            pos = this.lane_list.GetHeadPosition();
            while (pos != null)
            {
                a_box_lane = this.lane_list.GetNext(ref pos);
                p_new_lane = new Lane(nNumberOfChannels, current_number);
                p_new_lane.CreateNewLane(this, a_box_lane, width);
                if (p_prev_lane != null)
                {
                    p_prev_lane.SetNext(p_new_lane);
                }
                else
                {
                    p_first_lane = p_new_lane;
                }
                p_prev_lane = p_new_lane;
                current_number++;
            }
            return this.lane_list.GetCount();
        }

        /// <summary>
        /// Effective lane width below 4 counts as too thin; auto boxes always pass. Slot width 4.5
        /// at 80 percent gives 3.6, which throws when bReport is true (the default) and otherwise
        /// returns true.
        /// </summary>
        public bool LanesAreTooThin(bool bReport = true)
        {
            if (this.bAuto)
            {
                return false;
            }
            if (((this.lane_width * this.percentage_width) / 100) < 4)
            {
                if (bReport)
                {
                    throw new Exception("Lanes are too small,please try again");
                }
                else
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Forwarded to the working copy while one exists, which may forward again. Otherwise the
        /// top or bottom edge finds the point, and a box with no horizontal edges yields (0, 0).
        /// </summary>
        public CPoint FindLaneBendLimit(int x_cap_point, int x_mouse_point, int y_limit, bool top)
        {
            if (this.p_temp_box != null)
            {
                return this.p_temp_box.FindLaneBendLimit(x_cap_point, x_mouse_point, y_limit, top);
            }

            if (this.horizontal_grimace_list.IsEmpty() == true)
            {
                return new CPoint(0, 0);
            }

            CBoxGrimace pMyGrimace;
            if (top)
            {
                pMyGrimace = this.horizontal_grimace_list.GetHead();
            }
            else
            {
                pMyGrimace = this.horizontal_grimace_list.GetTail();
            }
            return pMyGrimace.FindPointOnGrimace(x_cap_point, x_mouse_point, y_limit, top);
        }

        /// <summary>
        /// Builds a fixed box from template values in image coordinates. It sets bALF, a width of
        /// 100 percent and a start number of 1, and spaces lanes by a fixed gap instead of
        /// spreading them across the box width.
        /// </summary>
        public bool CreateFromTemplate(CPoint start_point, CPoint end_point,
            int no_of_new_lanes, int inter_lane_gap, int width)
        {
            start_number = 1;
            temp = false;
            bALF = true;
            percentage_width = 100;
            originalNumberLanes = no_of_new_lanes;

            CBoxGrimace p_new_grimace;
            p_new_grimace = new CBoxGrimace(start_point.y, start_point.y, start_point.x, end_point.x);
            this.horizontal_grimace_list.AddTail(p_new_grimace);  //start
            p_new_grimace = new CBoxGrimace(end_point.y, end_point.y, start_point.x, end_point.x);
            this.horizontal_grimace_list.AddTail(p_new_grimace);  //end

            p_new_grimace = new CBoxGrimace(start_point.x, start_point.x, start_point.y, end_point.y);
            this.vertical_grimace_list.AddTail(p_new_grimace);  //start
            p_new_grimace = new CBoxGrimace(end_point.x, end_point.x, start_point.y, end_point.y);
            this.vertical_grimace_list.AddTail(p_new_grimace);  //end

            // The template width is made even for lane_width and the half-width offset, while the
            // stepping below uses the raw width.
            int a_lane_width = width - width % 2;
            lane_width = a_lane_width;

            CPoint p_lane_start;
            p_lane_start.x = start_point.y;
            CBoxLane p_new_lane;
            int lane_length = end_point.y - start_point.y + 1;

            for (int lane_count = 0; lane_count < no_of_new_lanes; lane_count++)
            {
                // With width 21 and gap 5, the step is 26 and the half-width is 10, so centres are
                // 10, 36, 62 and so on.
                p_lane_start.y = lane_count * (inter_lane_gap + width) + a_lane_width / 2;
                p_new_lane = new CBoxLane(p_lane_start, lane_length);
                this.lane_list.AddTail(p_new_lane);
            }
            return true;
        }

        /// <summary>
        /// Routed to the working copy while one exists. Otherwise it appends a lane at (0, 0) with
        /// length 10 and records the addition in the audit string.
        /// </summary>
        public void AddNewLane(int laneNumber)
        {
            if (this.p_temp_box != null)
            {
                this.p_temp_box.AddNewLane(laneNumber);
                return;
            }
            CBoxLane p_new_lane = new CBoxLane(new CPoint(0, 0), 10);
            this.lane_list.AddTail(p_new_lane);
            string audit = $"Added Lane {laneNumber}";
            // Separator only between entries: adding lane 3 then deleting lane 2 yields "Added
            // Lane 3, Deleted Lane 2".
            if (auditString != "")
            {
                auditString += ", ";
            }
            auditString += audit;
        }

        /// <summary>
        /// Records a deletion in the audit string, on the working copy when one exists; the lane
        /// list itself is not changed here.
        /// </summary>
        public void UpdateAuditStringForDelete(int laneNumber)
        {
            if (this.p_temp_box != null)
            {
                this.p_temp_box.UpdateAuditStringForDelete(laneNumber);
                return;
            }
            string audit = $"Deleted Lane {laneNumber}";
            if (auditString != "")
            {
                auditString += ", ";
            }
            auditString += audit;
        }

        public int GetNoLanes()
        {
            return this.lane_list.GetCount();
        }

        /// <summary>
        /// Corners default to (-1, -1) when there are no horizontal edges. Otherwise top-left is
        /// the top edge's start and bottom-right the bottom edge's end.
        /// </summary>
        public void GetCorners(out CPoint top_left, out CPoint bottom_right)
        {
            top_left = new(-1, -1);
            bottom_right = new(-1, -1);

            if (this.horizontal_grimace_list.IsEmpty() == true)
            {
                return;
            }

            CBoxGrimace pTopGrimace = this.horizontal_grimace_list.GetHead();
            CBoxGrimace pBottomGrimace = this.horizontal_grimace_list.GetTail();

            top_left = pTopGrimace.GetStartPoint();
            bottom_right = pBottomGrimace.GetEndPoint();
        }

        /// <summary>
        /// Same as GetCorners but also returns the top edge's end as top-right and the bottom
        /// edge's start as bottom-left, all defaulting to (-1, -1).
        /// </summary>
        public void GetCornersExt(out CPoint top_left, out CPoint bottom_right, out CPoint top_right, out CPoint bottom_left)
        {
            top_left = bottom_right = top_right = bottom_left = CPoint.pt(-1, -1);

            if (this.horizontal_grimace_list.IsEmpty() == true)
            {
                return;
            }

            CBoxGrimace pTopGrimace = this.horizontal_grimace_list.GetHead();
            CBoxGrimace pBottomGrimace = this.horizontal_grimace_list.GetTail();

            top_left = pTopGrimace.GetStartPoint();
            bottom_right = pBottomGrimace.GetEndPoint();

            top_right = pTopGrimace.GetEndPoint();
            bottom_left = pBottomGrimace.GetStartPoint();
        }

        /// <summary>
        /// Removes every horizontal edge other than the head and tail, leaving just the top and
        /// bottom; with fewer than three edges there is nothing to remove.
        /// </summary>
        public void DeleteMiddleRfLines()
        {
            if (this.horizontal_grimace_list.GetCount() < 3)
            {
                return;
            }
            CBoxGrimace p_grimace_1, p_grimace_2;
            p_grimace_1 = this.horizontal_grimace_list.GetHead();
            p_grimace_2 = this.horizontal_grimace_list.GetTail();
            CBoxGrimace p_this_grimace;
            POSITION<CBoxGrimace> pos;
            pos = this.horizontal_grimace_list.GetHeadPosition();
            POSITION<CBoxGrimace> ll_pos = pos;
            while (pos != null)
            {
                // The position is saved before GetNext advances it, so RemoveAt deletes the edge
                // just read while pos already points at the next one.
                ll_pos = pos;
                p_this_grimace = this.horizontal_grimace_list.GetNext(ref pos);
                if ((p_grimace_1 != p_this_grimace) &&
                       (p_grimace_2 != p_this_grimace))
                {
                    this.horizontal_grimace_list.RemoveAt(ll_pos);
                }
            }
        }

        /// <summary>
        /// Converts each interior horizontal edge into a CRfLine and inserts it into rf_lines.
        /// Inserted lines go in edge order, between the list's first entry and the entry that
        /// followed it. It returns true when lines were made or already exist and false when the
        /// box has no interior edges.
        /// </summary>
        public bool CreateMiddleRfLines(CTypedPtrList<CRfLine> rf_lines, bool b_lines_already_created, int gel_width)
        {
            //If it is a copy box or it has no middle lines, return
            if ((this.horizontal_grimace_list.GetCount() > 2) & b_lines_already_created)
            {
                return true;
            }
            if (this.horizontal_grimace_list.GetCount() < 3)
            {
                return false;
            }
            CBoxGrimace p_grimace_1, p_grimace_2;
            p_grimace_1 = this.horizontal_grimace_list.GetHead();
            p_grimace_2 = this.horizontal_grimace_list.GetTail();
            POSITION<CRfLine> pos;
            pos = rf_lines.GetHeadPosition();
            // Skips the first entry so insertion starts before the second one.
            rf_lines.GetNext(ref pos);
            CRfLine p_new_line;
            CBoxGrimace p_this_grimace;
            POSITION<CBoxGrimace> g_pos;
            g_pos = this.horizontal_grimace_list.GetHeadPosition();
            while (g_pos != null)
            {
                p_this_grimace = this.horizontal_grimace_list.GetNext(ref g_pos);
                if ((p_grimace_1 != p_this_grimace) &&
                       (p_grimace_2 != p_this_grimace))
                {
                    p_new_line = new CRfLine();
                    // Order matters: handles are copied, then the ends are filled using the gel
                    // width, then spline points are computed from the completed handle set.
                    p_new_line.CopyHandles(p_this_grimace);
                    p_new_line.FillInEnds(gel_width);
                    p_new_line.CalculateSplinePoints();
                    p_new_line.SetEdited();
                    pos = rf_lines.InsertBefore(pos, p_new_line);
                    // Stepping past the inserted line leaves pos on the same following entry, so
                    // the next interior line goes after this one.
                    rf_lines.GetNext(ref pos);
                }
            }
            return true;
        }

        /// <summary>
        /// Picks the edge nearest the mouse, below 10, for a whole-edge drag, with vertical edges
        /// tested in transposed coordinates and winning only when strictly closer. It records the
        /// start point in image coordinates. With bJustTesting the capture is cleared again but the
        /// code and the start point are kept.
        /// </summary>
        public int CaptureBoxGrimace(CPoint mouse_point, double zoom_factor, CRect SplitterImageRect, bool bJustTesting)
        {
            if ((this.horizontal_grimace_list.IsEmpty() == true) ||
                ((this.vertical_grimace_list.IsEmpty() == true) && !this.bAuto))
            {
                return GEL_STRETCH_BOX_NOTHING;
            }
            POSITION<CBoxGrimace> pos = this.horizontal_grimace_list.GetHeadPosition();
            CPoint p_test_point = this.horizontal_grimace_list.GetNext(ref pos).GetStartPoint();
            if (!SplitterImageRect.PtInRect(p_test_point))
            {
                return GEL_STRETCH_BOX_NOTHING;
            }

            long temp_distance, min_distance = 10;

            CPoint p;
            p.y = mouse_point.x;
            p.x = mouse_point.y;

            this.pCapturedGrimace = null;

            CBoxGrimace p_grimace_test;
            bool horizontal = true;

            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                p_grimace_test = this.horizontal_grimace_list.GetNext(ref pos);
                temp_distance = p_grimace_test.DistanceToPoint(mouse_point, zoom_factor, zoom_factor);
                if (temp_distance < min_distance)
                {
                    min_distance = temp_distance;
                    this.pCapturedGrimace = p_grimace_test;
                }
            }

            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                p_grimace_test = this.vertical_grimace_list.GetNext(ref pos);
                temp_distance = p_grimace_test.DistanceToPoint(p, zoom_factor, zoom_factor);
                if (temp_distance < min_distance)
                {
                    min_distance = temp_distance;
                    this.pCapturedGrimace = p_grimace_test;
                    horizontal = false;
                }
            }

            int res = GEL_STRETCH_BOX_NOTHING;
            if (this.pCapturedGrimace != null)
            {
                if (horizontal)
                {
                    res = GEL_STRETCH_BOX_MOVE_HORZ_EDGE;
                }
                else
                {
                    res = GEL_STRETCH_BOX_MOVE_VERT_EDGE;
                }
                this.starting_mouse_point.x = (int)(mouse_point.x / zoom_factor);
                this.starting_mouse_point.y = (int)(mouse_point.y / zoom_factor);
            }

            if (bJustTesting)
            {
                this.pCapturedGrimace = null;
            }

            return res;
        }

        /// <summary>
        /// Drags a whole captured edge. The point is clamped by FindEdgeLimits and the captured
        /// edge is shifted by the difference from the last point. Its ends are snapped to the
        /// crossing edges and it is limited to the image. The crossing edges then realign their
        /// ends to it, angles and overlaps are checked, and lanes are refitted unless in auto mode.
        /// </summary>
        public void MoveEdgeOfStretchBox(CPoint mouse_point, double zoom_factor, CRect SplitterImageRect)
        {
            if (this.pCapturedGrimace == null)
            {
                return;
            }

            // re-map mouse points
            CPoint a_mouse_point;
            a_mouse_point.x = (int)(mouse_point.x / zoom_factor);
            a_mouse_point.y = (int)(mouse_point.y / zoom_factor);
            this.FindEdgeLimits(ref a_mouse_point, SplitterImageRect);

            CBoxGrimace pFirstHorizGrimace = this.horizontal_grimace_list.GetHead();
            CBoxGrimace pLastHorizGrimace = this.horizontal_grimace_list.GetTail();

            CBoxGrimace pFirstVertGrimace = null, pLastVertGrimace = null;

            if (this.vertical_grimace_list.GetCount() != 0)
            {
                pFirstVertGrimace = this.vertical_grimace_list.GetHead();
                pLastVertGrimace = this.vertical_grimace_list.GetTail();
            }

            bool bFirst = false, bSwap = false;

            // bFirst marks that the captured edge is the top or the left one.
            if (this.pCapturedGrimace == pFirstHorizGrimace)
            {
                bFirst = true;
            }
            if (this.pCapturedGrimace == pFirstVertGrimace)
            {
                bFirst = true;
            }

            bool done = false;
            CBoxGrimace pHorizGrimace, pVertGrimace;

            POSITION<CBoxGrimace> pos;
            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null && !done)
            {
                pHorizGrimace = this.horizontal_grimace_list.GetNext(ref pos);
                if (this.pCapturedGrimace == pHorizGrimace)
                {
                    // Horizontal edges move only in y, by the delta since the last call. A start
                    // at y 100 and the mouse at 112 shift the edge by 12.
                    pHorizGrimace.MoveWholeGrimace(0, a_mouse_point.y - this.starting_mouse_point.y);
                    pHorizGrimace.MoveEndHandles(pFirstVertGrimace, pLastVertGrimace, true);
                    this.CheckIfCornerAnglesOK();

                    pHorizGrimace.LimitGrimace(SplitterImageRect);

                    POSITION<CBoxGrimace> pos2 = this.vertical_grimace_list.GetHeadPosition();
                    while (pos2 != null)
                    {
                        pVertGrimace = this.vertical_grimace_list.GetNext(ref pos2);
                        // Last is tested before first, so left to right the left side gets true,
                        // interior sides keep true and the right side gets false. A single side
                        // gets true.
                        if (pLastVertGrimace == pVertGrimace)
                            bSwap = false;
                        if (pFirstVertGrimace == pVertGrimace)
                            bSwap = true;
                        pVertGrimace.MoveEndHandlesToMatch(this.pCapturedGrimace, bFirst, bSwap);
                    }
                    // Setting done skips the vertical search below once a horizontal edge has been
                    // handled.
                    done = true;
                }
            }

            CRect temp_rect;
            // Transposed copy of the image rectangle for the vertical edges' swapped coordinates.
            temp_rect.left = SplitterImageRect.top;
            temp_rect.right = SplitterImageRect.bottom;
            temp_rect.top = SplitterImageRect.left;
            temp_rect.bottom = SplitterImageRect.right;

            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null && !done)
            {
                pVertGrimace = this.vertical_grimace_list.GetNext(ref pos);
                if (this.pCapturedGrimace == pVertGrimace)
                {
                    // A vertical edge is shifted by the x delta, passed as the second coordinate
                    // because vertical edges are stored transposed.
                    pVertGrimace.MoveWholeGrimace(0, a_mouse_point.x - this.starting_mouse_point.x);
                    pVertGrimace.MoveEndHandles(pFirstHorizGrimace, pLastHorizGrimace, true);
                    this.CheckIfCornerAnglesOK();

                    pVertGrimace.LimitGrimace(temp_rect);

                    POSITION<CBoxGrimace> pos2 = this.horizontal_grimace_list.GetHeadPosition();
                    while (pos2 != null)
                    {
                        pHorizGrimace = this.horizontal_grimace_list.GetNext(ref pos2);
                        // First is tested before last here, so the bottom edge gets false, and so
                        // does a single horizontal edge.
                        if (pFirstHorizGrimace == pHorizGrimace)
                            bSwap = true;
                        if (pLastHorizGrimace == pHorizGrimace)
                            bSwap = false;
                        pHorizGrimace.MoveEndHandlesToMatch(this.pCapturedGrimace, bFirst, bSwap);
                    }
                    done = true;
                }
            }
            // Stores the clamped point so the next call moves only by the new increment.
            this.starting_mouse_point = a_mouse_point;

            this.CheckIfCornerAnglesOK();

            CBoxGrimace pTmpGrimace = null;
            CBoxGrimace pNextGrimace = null;

            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                pHorizGrimace = this.horizontal_grimace_list.GetNext(ref pos);
                if (pos != null)
                {
                    pNextGrimace = this.horizontal_grimace_list.GetAt(pos);
                }
                else
                {
                    pNextGrimace = null;
                }
                pHorizGrimace.CheckSplinesDoNotOverlap(pTmpGrimace, pNextGrimace, SplitterImageRect);
                pTmpGrimace = pHorizGrimace;
            }

            pTmpGrimace = null;
            pNextGrimace = null;

            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                pVertGrimace = this.vertical_grimace_list.GetNext(ref pos);
                if (pos != null)
                {
                    pNextGrimace = this.vertical_grimace_list.GetAt(pos);
                }
                else
                {
                    pNextGrimace = null;
                }
                pVertGrimace.CheckSplinesDoNotOverlap(pTmpGrimace, pNextGrimace, temp_rect);
                pTmpGrimace = pVertGrimace;
            }

            if (!this.bAuto)
            {
                this.MoveLanes();
            }
        }

        /// <summary>
        /// Limits how far the captured edge may travel from starting_mouse_point. Moving toward the
        /// opposite edge is capped at 10 short of the nearest blocking handle on the crossing sides
        /// or interior edges. Moving outward is capped so the edge's handles stay within the image.
        /// </summary>
        public void FindEdgeLimits(ref CPoint mouse_point, CRect SplitterImageRect)
        {
            CBoxGrimace pTopHorizGrimace = this.horizontal_grimace_list.GetHead();
            CBoxGrimace pBottomHorizGrimace = this.horizontal_grimace_list.GetTail();

            CBoxGrimace pLeftVertGrimace = null, pRightVertGrimace = null;

            if (this.vertical_grimace_list.GetCount() != 0)
            {
                pLeftVertGrimace = this.vertical_grimace_list.GetHead();
                pRightVertGrimace = this.vertical_grimace_list.GetTail();
            }

            int distance;

            if (this.pCapturedGrimace == pTopHorizGrimace)
            {
                int distance_to_left_grimace, distance_to_right_grimace;
                if (pLeftVertGrimace != null)
                {
                    distance_to_left_grimace = pLeftVertGrimace.DistanceToNextHandle(true);
                }
                else
                {
                    // Without vertical edges (auto mode) the limit is the full height between the
                    // top and bottom ends on that side.
                    distance_to_left_grimace = pBottomHorizGrimace.GetEndHandleYPosition(true) -
                                               pTopHorizGrimace.GetEndHandleYPosition(true);
                }
                if (pRightVertGrimace != null)
                {
                    distance_to_right_grimace = pRightVertGrimace.DistanceToNextHandle(true);
                }
                else
                {
                    distance_to_right_grimace = pBottomHorizGrimace.GetEndHandleYPosition(false) -
                                                pTopHorizGrimace.GetEndHandleYPosition(false);
                }
                // A result of -1 means no interior edge limits the move, so it is left out of the
                // minimum.
                int middle_distance = pTopHorizGrimace.FindMiddleLimits(pBottomHorizGrimace, false);

                distance = Math.Min(distance_to_left_grimace, distance_to_right_grimace);
                if (middle_distance != -1)
                {
                    distance = Math.Min(distance, middle_distance);
                }

                // Downward travel capped at distance minus 10; with a start at y 100 and a
                // distance of 50, y cannot exceed 140.
                if ((mouse_point.y - this.starting_mouse_point.y) > (distance - 10))
                {
                    mouse_point.y = this.starting_mouse_point.y + distance - 10;
                }

                int lowest_distance = pTopHorizGrimace.GetLowestHandlesYValue();
                // Upward travel capped by the edge's lowest handle y, so no handle passes y 0;
                // with the lowest handle at 30 and a start at 100, y stops at 70.
                if ((this.starting_mouse_point.y - mouse_point.y) > lowest_distance)
                {
                    mouse_point.y = this.starting_mouse_point.y - lowest_distance;
                    return;
                }
            }
            else if (this.pCapturedGrimace == pBottomHorizGrimace)
            {
                int distance_to_left_grimace, distance_to_right_grimace;
                if (pLeftVertGrimace != null)
                {
                    distance_to_left_grimace = pLeftVertGrimace.DistanceToNextHandle(false);
                }
                else
                {
                    distance_to_left_grimace = pBottomHorizGrimace.GetEndHandleYPosition(true) -
                                               pTopHorizGrimace.GetEndHandleYPosition(true);
                }
                if (pRightVertGrimace != null)
                {
                    distance_to_right_grimace = pRightVertGrimace.DistanceToNextHandle(false);
                }
                else
                {
                    distance_to_right_grimace = pBottomHorizGrimace.GetEndHandleYPosition(false) -
                                                pTopHorizGrimace.GetEndHandleYPosition(false);
                }
                int middle_distance = pBottomHorizGrimace.FindMiddleLimits(pTopHorizGrimace, true);

                distance = Math.Min(distance_to_left_grimace, distance_to_right_grimace);
                if (middle_distance != -1)
                {
                    distance = Math.Min(distance, middle_distance);
                }

                if ((this.starting_mouse_point.y - mouse_point.y) > (distance - 10))
                {
                    mouse_point.y = this.starting_mouse_point.y - distance + 10;
                }

                int highest_distance = pBottomHorizGrimace.GetHighestHandlesYValue();
                int max_distance = SplitterImageRect.bottom - highest_distance;
                // Downward travel keeps the highest handle inside the image. With the bottom at
                // 500, the highest handle at 460 and a start at 470, y stops at 510, bringing that
                // handle to 500.
                if ((mouse_point.y - this.starting_mouse_point.y) > max_distance)
                {
                    mouse_point.y = this.starting_mouse_point.y + max_distance;
                    return;
                }
            }
            else if (this.pCapturedGrimace == pLeftVertGrimace)
            {
                int distance_to_top_grimace = pTopHorizGrimace.DistanceToNextHandle(true);
                int distance_to_bottom_grimace = pBottomHorizGrimace.DistanceToNextHandle(true);
                // Vertical edges apply the same rules along x, using their transposed handle
                // values as x positions.
                int middle_distance = pLeftVertGrimace.FindMiddleLimits(pRightVertGrimace, false);

                distance = Math.Min(distance_to_top_grimace, distance_to_bottom_grimace);
                if (middle_distance != -1)
                {
                    distance = Math.Min(distance, middle_distance);
                }

                if ((mouse_point.x - this.starting_mouse_point.x) > (distance - 10))
                {
                    mouse_point.x = this.starting_mouse_point.x + distance - 10;
                }

                int lowest_distance = pLeftVertGrimace.GetLowestHandlesYValue();
                if ((this.starting_mouse_point.x - mouse_point.x) > lowest_distance)
                {
                    mouse_point.x = this.starting_mouse_point.x - lowest_distance;
                    return;
                }
            }
            else if (this.pCapturedGrimace == pRightVertGrimace)
            {
                int distance_to_top_grimace = pTopHorizGrimace.DistanceToNextHandle(false);
                int distance_to_bottom_grimace = pBottomHorizGrimace.DistanceToNextHandle(false);
                int middle_distance = pRightVertGrimace.FindMiddleLimits(pLeftVertGrimace, true);

                distance = Math.Min(distance_to_top_grimace, distance_to_bottom_grimace);
                if (middle_distance != -1)
                {
                    distance = Math.Min(distance, middle_distance);
                }

                if ((this.starting_mouse_point.x - mouse_point.x) > (distance - 7))
                {
                    mouse_point.x = this.starting_mouse_point.x - distance + 10;
                }

                int highest_distance = pRightVertGrimace.GetHighestHandlesYValue();
                int max_distance = SplitterImageRect.right - highest_distance;
                if ((mouse_point.x - this.starting_mouse_point.x) > max_distance)
                {
                    mouse_point.x = this.starting_mouse_point.x + max_distance;
                }
            }
        }

        /// <summary>
        /// Smallest handle distance over all edges, capped at 10 when nothing is nearer; vertical
        /// edges are measured with the transposed point.
        /// </summary>
        public int DistanceToNearestHandle(CPoint mouse_point, double zoom_factor, bool bCorner)
        {
            int temp_distance;
            int distance_found = 10;

            POSITION<CBoxGrimace> pos;
            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                temp_distance = this.horizontal_grimace_list.GetNext(ref pos).DistanceToNearestHandle(mouse_point,
                                                            zoom_factor, zoom_factor, bCorner);
                if (temp_distance < distance_found)
                {
                    distance_found = temp_distance;
                }
            }

            CPoint p;
            p.y = mouse_point.x;
            p.x = mouse_point.y;

            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                temp_distance = this.vertical_grimace_list.GetNext(ref pos).DistanceToNearestHandle(p,
                                                            zoom_factor, zoom_factor, bCorner);
                if (temp_distance < distance_found)
                {
                    distance_found = temp_distance;
                }
            }
            return distance_found;
        }

        /// <summary>
        /// Deletes the handle nearest the mouse (below 10) and rechecks overlaps on the list it
        /// came from. A side handle deletion also removes one handle from every lane, keeping lane
        /// handle counts in step with the sides. Lanes are then refitted unless in auto mode.
        /// </summary>
        public void DeleteHandle(CPoint mouse_point, double zoom_factor, CRect SplitterImageRect)
        {
            int temp_distance;
            int distance_found = 10;
            bool horizontal = false;
            CBoxGrimace p_grimace_test;
            CBoxGrimace p_min_grimace = null;

            POSITION<CBoxGrimace> pos;
            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                p_grimace_test = this.horizontal_grimace_list.GetNext(ref pos);
                temp_distance = p_grimace_test.DistanceToNearestHandle(mouse_point, zoom_factor, zoom_factor, false);
                if (temp_distance < distance_found)
                {
                    distance_found = temp_distance;
                    p_min_grimace = p_grimace_test;
                }
            }

            CPoint p;
            p.y = mouse_point.x;
            p.x = mouse_point.y;

            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                p_grimace_test = this.vertical_grimace_list.GetNext(ref pos);
                temp_distance = p_grimace_test.DistanceToNearestHandle(p, zoom_factor, zoom_factor, false);
                if (temp_distance < distance_found)
                {
                    distance_found = temp_distance;
                    p_min_grimace = p_grimace_test;
                    // The flag named horizontal is set when the winning handle lies on a vertical
                    // edge, which sends control to the second branch below.
                    horizontal = true;
                }
            }

            CBoxGrimace pPrevGrimace = null;
            CBoxGrimace pNextGrimace = null;
            if ((p_min_grimace != null) && (!horizontal))
            {
                p_min_grimace.DeleteHandle(mouse_point, zoom_factor, zoom_factor, false);
                pPrevGrimace = null;
                pNextGrimace = null;

                pos = this.horizontal_grimace_list.GetHeadPosition();
                while (pos != null)
                {
                    p_grimace_test = this.horizontal_grimace_list.GetNext(ref pos);
                    if (pos != null)
                    {
                        pNextGrimace = this.horizontal_grimace_list.GetAt(pos);
                    }
                    else
                    {
                        pNextGrimace = null;
                    }
                    p_grimace_test.CheckSplinesDoNotOverlap(pPrevGrimace, pNextGrimace, SplitterImageRect);
                    pPrevGrimace = p_grimace_test;
                }
            }
            else if (p_min_grimace != null)
            {
                // Rectangle transposed before the vertical edges are handled, matching their
                // swapped coordinates.
                int temp = SplitterImageRect.bottom;
                SplitterImageRect.bottom = SplitterImageRect.right;
                SplitterImageRect.right = temp;

                temp = SplitterImageRect.top;
                SplitterImageRect.top = SplitterImageRect.left;
                SplitterImageRect.left = temp;

                p_min_grimace.DeleteHandle(p, zoom_factor, zoom_factor, false);
                pPrevGrimace = null;
                pNextGrimace = null;

                pos = this.vertical_grimace_list.GetHeadPosition();
                while (pos != null)
                {
                    p_grimace_test = this.vertical_grimace_list.GetNext(ref pos);
                    if (pos != null)
                    {
                        pNextGrimace = this.vertical_grimace_list.GetAt(pos);
                    }
                    else
                    {
                        pNextGrimace = null;
                    }
                    p_grimace_test.CheckSplinesDoNotOverlap(pPrevGrimace, pNextGrimace, SplitterImageRect);
                    pPrevGrimace = p_grimace_test;
                }

                POSITION<CBoxLane> lpos;
                lpos = this.lane_list.GetHeadPosition();
                while (lpos != null)
                {
                    this.lane_list.GetNext(ref lpos).DeleteHandle();
                }
            }

            if (!this.bAuto)
            {
                this.MoveLanes();
            }
        }

        /// <summary>
        /// Switches to auto mode: the vertical edges are discarded and each horizontal edge moves
        /// its handles to the ends using the gel width. The emptiness guards elsewhere accept the
        /// empty vertical list only because bAuto is now set.
        /// </summary>
        public void SetAuto(int gel_width)
        {
            this.bAuto = true;
            POSITION<CBoxGrimace> pos;
            pos = this.vertical_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                this.vertical_grimace_list.GetNext(ref pos);
            }
            this.vertical_grimace_list.RemoveAll();
            pos = this.horizontal_grimace_list.GetHeadPosition();
            while (pos != null)
            {
                this.horizontal_grimace_list.GetNext(ref pos).MoveHandlesToEnds(gel_width);
            }
        }

        /// <summary>
        /// True only while a working copy exists, that copy still has its temp flag set, and this
        /// box is not in auto mode.
        /// </summary>
        public bool CheckToDrawLane()
        {
            return (this.p_temp_box != null) && this.p_temp_box.temp && !this.bAuto;
        }

        /// <summary>
        /// Re-anchors a lane after the box moved: the top edge's crossing point is applied with
        /// true, then the bottom edge's with false.
        /// </summary>
        public void UpdateLaneAfterBoxMove(Lane p_lane)
        {
            CBoxGrimace pTopHorizGrimace = this.horizontal_grimace_list.GetHead();
            CBoxGrimace pBottomHorizGrimace = this.horizontal_grimace_list.GetTail();

            CPoint p_crossing_point;
            p_crossing_point = pTopHorizGrimace.NewPointCrossesLane(p_lane);
            p_lane.UpdateAfterBoxMove(p_crossing_point, true);
            p_crossing_point = pBottomHorizGrimace.NewPointCrossesLane(p_lane);
            p_lane.UpdateAfterBoxMove(p_crossing_point, false);
        }

        /// <summary>
        /// Forwards to the working copy while one exists. Otherwise it finds where the top and
        /// bottom edges cross the mouse x and returns whether the point lies inside. The test
        /// includes the top and left limits and excludes the bottom and right ones, so with top 20,
        /// bottom 200 and x from 10 to 110, (50, 200) is outside.
        /// </summary>
        public bool FindTopAndBottom(CPoint mouse_point, out CPoint top, out CPoint bottom)
        {
            if (this.p_temp_box != null)
            {
                return this.p_temp_box.FindTopAndBottom(mouse_point, out top, out bottom);
            }
            CBoxGrimace pTopHorizGrimace = this.horizontal_grimace_list.GetHead();
            CBoxGrimace pBottomHorizGrimace = this.horizontal_grimace_list.GetTail();

            top = pTopHorizGrimace.GetLaneIntercept(mouse_point.x);
            bottom = pBottomHorizGrimace.GetLaneIntercept(mouse_point.x);

            CPoint start_point, end_point;
            start_point = pTopHorizGrimace.GetStartPoint();
            end_point = pTopHorizGrimace.GetEndPoint();
            if ((mouse_point.y >= top.y) && (mouse_point.y < bottom.y) &&
                 (mouse_point.x >= start_point.x) && (mouse_point.x < end_point.x))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Box extent from handle values: vertical edges supply left and right, since their handle
        /// values are transposed, and horizontal edges supply top and bottom. The first edge of
        /// each list seeds left or top. Right and bottom start at zero and grow with Math.Max over
        /// the edges after it, and an empty list leaves its two sides at zero.
        /// </summary>
        public CRect GetBoundingRect()
        {
            CRect rect = CRect.r(0, 0, 0, 0);
            POSITION<CBoxGrimace> pos;
            CBoxGrimace pGrimace;

            pos = this.vertical_grimace_list.GetHeadPosition();
            if (pos != null)
            {
                pGrimace = this.vertical_grimace_list.GetNext(ref pos);
                rect.left = pGrimace.GetLowestHandlesYValue();
                while (pos != null)
                {
                    pGrimace = this.vertical_grimace_list.GetNext(ref pos);
                    if (pGrimace != null)
                    {
                        rect.right = Math.Max(pGrimace.GetHighestHandlesYValue(), rect.right);
                        rect.left = Math.Min(pGrimace.GetLowestHandlesYValue(), rect.left);
                    }
                }
            }

            pos = this.horizontal_grimace_list.GetHeadPosition();
            if (pos != null)
            {
                pGrimace = this.horizontal_grimace_list.GetNext(ref pos);
                rect.top = pGrimace.GetLowestHandlesYValue();
                while (pos != null)
                {
                    pGrimace = this.horizontal_grimace_list.GetNext(ref pos);
                    if (pGrimace != null)
                    {
                        rect.bottom = Math.Max(pGrimace.GetHighestHandlesYValue(), rect.bottom);
                        rect.top = Math.Min(pGrimace.GetLowestHandlesYValue(), rect.top);
                    }
                }
            }
            return rect;
        }

        /// <summary>
        /// Adds a lane at the given transposed start point, at the front when bAddToHead is set so
        /// it takes index 0 in MoveLanes.
        /// </summary>
        public void AddLane(CPoint start_position, int lane_length, bool bAddToHead = false)
        {
            CBoxLane p_lane;
            p_lane = new CBoxLane(start_position, lane_length);
            if (bAddToHead)
            {
                this.lane_list.AddHead(p_lane);
            }
            else
            {
                this.lane_list.AddTail(p_lane);
            }
        }

        /// <summary>
        /// Removes the first lane, the one MoveLanes treats as index 0.
        /// </summary>
        public void RemoveLane()
        {
            this.lane_list.RemoveHead();
        }
    }
}
