/*
 * Integer point, size and rectangle value types with Win32-style edge semantics: CRect stores four
 * edges, and its width and height are differences of those edges, so they can be negative until
 * NormalizeRect runs. Equality is member by member, and the arithmetic operators return new
 * values. The void methods on CRect change the struct in place, so calling one on a copy (a value
 * read from a property, or the static readonly zero) leaves the source unchanged.
 */
namespace CALTADEX.Port;

public struct CPoint : IEquatable<CPoint> {
   public int x;
   public int y;

   public CPoint(int x, int y) {
      this.x = x;
      this.y = y;
   }

   public CPoint(CPoint p) : this(p.x, p.y) { }

   public static CPoint pt(int x, int y) => new CPoint { x = x, y = y };

   public override bool Equals(object? obj) => obj is CPoint p && Equals(p);

   public bool Equals(CPoint p) => x == p.x && y == p.y;

   /// <summary>
   /// XOR makes swapped coordinates collide, so (1,2) and (2,1) both hash to 3; Equals still tells
   /// them apart.
   /// </summary>
   public override int GetHashCode() => x ^ y;

   public static bool operator ==(CPoint lhs, CPoint rhs) => lhs.Equals(rhs);

   public static bool operator !=(CPoint lhs, CPoint rhs) => !lhs.Equals(rhs);

   public static CPoint Add(CPoint a, CPoint b) => new CPoint { x = a.x + b.x, y = a.y + b.y };

   public static CPoint operator +(CPoint a, CPoint b) => Add(a, b);

   public static CPoint Subtract(CPoint a, CPoint b) => new CPoint { x = a.x - b.x, y = a.y - b.y };

   public static CPoint operator -(CPoint a, CPoint b) => Subtract(a, b);
}

public struct CSize : IEquatable<CSize> {
   public int cx;
   public int cy;

   public static CSize sz(int cx, int cy) => new CSize { cx = cx, cy = cy };

   public override bool Equals(object? obj) => obj is CSize p && Equals(p);

   public bool Equals(CSize p) => cx == p.cx && cy == p.cy;

   public override int GetHashCode() => cx ^ cy;

   public static bool operator ==(CSize lhs, CSize rhs) => lhs.Equals(rhs);

   public static bool operator !=(CSize lhs, CSize rhs) => !lhs.Equals(rhs);

   public static CSize Add(CSize a, CSize b) => new CSize { cx = a.cx + b.cx, cy = a.cy + b.cy };

   public static CSize operator +(CSize a, CSize b) => Add(a, b);

   public static CSize Subtract(CSize a, CSize b) => new CSize { cx = a.cx - b.cx, cy = a.cy - b.cy };

   public static CSize operator -(CSize a, CSize b) => Subtract(a, b);
}

public struct CRect : IEquatable<CRect> {
   public int left;
   public int top;
   public int right;
   public int bottom;

   public static readonly CRect zero = new CRect();

   /// <summary>
   /// Negative when the edges are reversed, for example (10,0,0,5) gives -10.
   /// </summary>
   public int Width() => right - left;
   public int Height() => bottom - top;
   public static CRect r(int l, int t, int r, int b) => new CRect { left = l, right = r, top = t, bottom = b };
   public static CRect r(CALTADEX.f.Recti x) => new CRect { left = x.left, right = x.right, top = x.top, bottom = x.bottom };
   /// <summary>
   /// The size is added to the point, so (2,3) with size (4,5) gives (2,3,6,8).
   /// </summary>
   public static CRect r(CPoint pt, CSize sz) => new CRect { left = pt.x, top = pt.y, right = pt.x + sz.cx, bottom = pt.y + sz.cy };
   /// <summary>
   /// Edges are taken as given and never reordered, so a second point above or left of the first
   /// yields negative sizes.
   /// </summary>
   public static CRect r(CPoint a, CPoint b) => new CRect { left = a.x, top = a.y, right = b.x, bottom = b.y };

   public override bool Equals(object? obj) => obj is CRect p && Equals(p);

   public bool Equals(CRect p) => left == p.left && top == p.top && right == p.right && bottom == p.bottom;

   public override int GetHashCode() => left ^ top ^ right ^ bottom;

   public static bool operator ==(CRect lhs, CRect rhs) => lhs.Equals(rhs);

   public static bool operator !=(CRect lhs, CRect rhs) => !lhs.Equals(rhs);

   /// <summary>
   /// Empty inputs are not skipped: (0,0,0,0) with (5,5,10,10) gives (0,0,10,10).
   /// </summary>
   public static CRect UnionRects(CRect a, CRect b) => new CRect {
      left = Math.Min(a.left, b.left),
      top = Math.Min(a.top, b.top),
      right = Math.Max(a.right, b.right),
      bottom = Math.Max(a.bottom, b.bottom)
   };

   /// <summary>
   /// Comparisons are inclusive, so rectangles that only share an edge, (0,0,5,5) and (5,0,10,5),
   /// count as intersecting, unlike the exclusive PtInRect.
   /// </summary>
   public static bool IntersectsRect(CRect r1, CRect r2) => r1.left <= r2.right && r2.left <= r1.right && r1.top <= r2.bottom && r2.top <= r1.bottom;

   /// <summary>
   /// Each side moves outward by its own amount, and negative amounts move it inward.
   /// </summary>
   public void InflateRect(int l, int t, int r, int b) {
      left -= l;
      top -= t;
      right += r;
      bottom += b;
   }
   public void DeflateRect(int l, int t, int r, int b) {
      left += l;
      top += t;
      right -= r;
      bottom -= b;
   }

   /// <summary>
   /// Negating the amounts and calling the two-value InflateRect shrinks each side: (0,0,10,10)
   /// deflated by (2,3) becomes (2,3,8,7).
   /// </summary>
   public void DeflateRect(int x, int y) => InflateRect(-x, -y);

   public void SetRect(int l, int t, int r, int b) {
      left = l;
      top = t;
      right = r;
      bottom = b;
   }

   public void SetRectEmpty() => SetRect(0, 0, 0, 0);

   /// <summary>
   /// Integer division truncates toward zero, so (0,0,5,5) centres at (2,2), and an edge sum of -5
   /// gives -2.
   /// </summary>
   public CPoint CenterPoint() => CPoint.pt((left + right) / 2, (top + bottom) / 2);

   public void InflateRect(int x, int y) {
      left -= x;
      right += x;
      top -= y;
      bottom += y;
   }

   /// <summary>
   /// Disjoint inputs (0,0,5,5) and (10,10,20,20) leave an empty (all zero) rectangle and return false.
   /// </summary>
   public bool IntersectRect(CRect a, CRect b) {
      // The arguments are copies, so r.IntersectRect(r, other) reads the old edges even though it
      // overwrites them here.
      left = Math.Max(a.left, b.left);
      right = Math.Min(a.right, b.right);
      top = Math.Max(a.top, b.top);
      bottom = Math.Min(a.bottom, b.bottom);
      if (IsRectEmpty()) {
         SetRectEmpty();
         return false;
      }
      return true;
   }

   public void UnionRect(CRect a, CRect b) {
      left = Math.Min(a.left, b.left);
      top = Math.Min(a.top, b.top);
      right = Math.Max(a.right, b.right);
      bottom = Math.Max(a.bottom, b.bottom);
   }

   public CSize Size() => new CSize { cx = Width(), cy = Height() };

   public static CRect Add(CRect a, CPoint b) => new CRect {
      left = a.left + b.x,
      top = a.top + b.y,
      right = a.right + b.x,
      bottom = a.bottom + b.y
   };
   /// <summary>
   /// Shifts all four edges by the point, like OffsetRect, but returns a new rectangle instead of
   /// changing this one.
   /// </summary>
   public static CRect operator +(CRect a, CPoint b) => Add(a, b);

   /// <summary>
   /// Stricter than IsRectEmpty: (3,3,3,3) is empty but not null.
   /// </summary>
   public bool IsRectNull() => left == 0 && right == 0 && top == 0 && bottom == 0;

   /// <summary>
   /// True when the width or the height is zero or negative: a 0x5 rectangle is empty.
   /// </summary>
   public bool IsRectEmpty() => Width() <= 0 || Height() <= 0;

   /// <summary>
   /// Setting it moves the right and bottom edges only.
   /// </summary>
   public CPoint BottomRight {
      get => CPoint.pt(right, bottom);
      set {
         bottom = value.y;
         right = value.x;
      }
   }

   /// <summary>
   /// Setting it moves the left and top edges only.
   /// </summary>
   public CPoint TopLeft {
      get => CPoint.pt(left, top);
      set {
         top = value.y;
         left = value.x;
      }
   }

   /// <summary>
   /// Right and bottom edges are exclusive: (10,10) does not lie in (0,0,10,10).
   /// </summary>
   public bool PtInRect(CPoint pt) => pt.x >= left && pt.x < right && pt.y >= top && pt.y < bottom;

   public void OffsetRect(CPoint pt) {
      left += pt.x;
      right += pt.x;
      top += pt.y;
      bottom += pt.y;
   }

   /// <summary>
   /// Swaps each reversed edge pair so the width and height become non-negative: (10,0,0,5) becomes
   /// (0,0,10,5).
   /// </summary>
   public void NormalizeRect() {
      if (left > right) {
         var x = left;
         left = right;
         right = x;
      }
      if (top > bottom) {
         var x = top;
         top = bottom;
         bottom = x;
      }
   }
}
