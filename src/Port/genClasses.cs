/*
 * Provides container and memory helpers that follow C-style calls. Alloc fills, copies and slices
 * arrays one element at a time. CList is a doubly linked list that stores only its head node, and
 * CArray wraps a List<T> behind index-based calls. CList hands out POSITION nodes that callers
 * step through with GetNext or GetPrev and pass back to SetAt, InsertBefore, InsertAfter and
 * RemoveAt, so a node must belong to the list it is passed to. Many list members are marked new,
 * so a call through a CObArray<T> reference reaches the base type's member instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.f;

namespace CALTADEX.Port
{
    public static class Alloc
    {
        /// <summary>
        /// Fills the first n slots from index 0. An n beyond the array length throws
        /// IndexOutOfRangeException partway through, after the earlier slots have already been
        /// written.
        /// </summary>
        public static void memset<T>(T[] a, T v, int n)
        {
            Alloc.memset(a, 0, v, n);
        }
        public static void memset<T>(T[] a, int offset, T v, int n)
        {
            // Writes indices offset to offset+n-1; an n of zero or less writes nothing.
            for (int i = 0; i < n; ++i)
            {
                a[i + offset] = v;
            }
        }
        public static void memcpy<T>(IList<T> dst, IList<T> src, int n)
        {
            // CCurvePt elements are refused here so they go through memcpypts, which fills fresh
            // instances instead of storing the source references.
            if (typeof(T) == typeof(D.CCurvePt))
                throw new Exception("Should be using the curvept overload");

            for (int i = 0; i < n; ++i)
            {
                dst[i] = src[i];
            }
        }
        /// <summary>
        /// Copies in ascending order. With the same list as dst and src and overlapping ranges
        /// where dstIndex &gt; srcIndex, later reads see values already written: copying 1, 2, 3
        /// from 0 to 1 with n 2 gives 1, 1, 1.
        /// </summary>
        public static void memcpy<T>(IList<T> dst, int dstIndex, IList<T> src, int srcIndex, int n)
        {
            if (typeof(T) == typeof(D.CCurvePt))
                throw new NotSupportedException("use memcpypts");

            for (int i = 0; i < n; ++i)
            {
                dst[i + dstIndex] = src[i + srcIndex];
            }
        }
        internal static void memcpypts(D.CCurvePt[] dst, D.CCurvePt[] src, int n)
        {
            Alloc.memcpypts(dst, 0, src, 0, n);
        }
        /// <summary>
        /// Each destination slot gets a new CCurvePt, filled by its copy method from the matching
        /// source element. The destination therefore never holds the source's objects, and whatever
        /// the slot held before is replaced, not reused.
        /// </summary>
        internal static void memcpypts(D.CCurvePt[] dst, int dstOffset, D.CCurvePt[] src, int srcOffset, int n)
        {
            for (int i = 0; i < n; i++)
            {
                dst[i + dstOffset] = new D.CCurvePt();
                dst[i + dstOffset].copy(src[i + srcOffset]);
            }
        }

        /// <summary>
        /// Returns a new array of the elements from start on. As with Skip, a start at or past the
        /// length gives an empty array and a negative start gives the whole array.
        /// </summary>
        public static T[] slice<T>(T[] src, int start)
        {
            return src.Skip(start).ToArray();
        }
        /// <summary>
        /// Unlike new T[n], this fills every slot with a fresh instance, so reference-type elements
        /// are non-null and distinct.
        /// </summary>
        public static T[] array<T>(int n) where T : new()
        {
            var a = new T[n];
            for (int i = 0; i < n; i++)
            {
                a[i] = new T();
            }
            return a;
        }
    }
    /// <summary>
    /// Node of CList: prev is null at the head, next is null at the tail, and v holds the element.
    /// </summary>
    public class POSITION<T>
    {
        public POSITION(POSITION<T>? prev, T v, POSITION<T>? next)
        {
            this.v = v;
            this.next = next;
            this.prev = prev;
        }
        public POSITION<T>? next { get; set; }
        public POSITION<T>? prev { get; set; }
        public T v { get; set; }
    }
    public class CList<T> : CObArray<T>, IEnumerable<T>
    {
        /// <summary>
        /// Only the head is stored; the tail and the count are found by walking next links each
        /// time they are asked for.
        /// </summary>
        private POSITION<T>? head;

        public POSITION<T>? GetHeadPosition()
        {
            return head;
        }
        /// <summary>
        /// Returns null on an empty list, otherwise follows next links to the node with no
        /// successor.
        /// </summary>
        public POSITION<T>? GetTailPosition()
        {
            if (head == null)
                return null;
            var p = head;
            do
            {
                if (p.next == null)
                    return p;
                p = p.next;
            } while (p != null);
            return null;
        }
        /// <summary>
        /// Walks to the tail before linking, so each append takes time proportional to the current
        /// length.
        /// </summary>
        public void Add(T v) // AddTail
        {
            if (head == null)
            {
                head = new POSITION<T>(null, v, null);
            }
            else
            {
                var tail = GetTailPosition();
                var pos = new POSITION<T>(tail, v, null);
                tail.next = pos;
            }
        }
        public void AddTail(T v)
        {
            Add(v);
        }
        public void AddHead(T v)
        {
            // The old head's prev is pointed at the new node before head moves, which keeps the
            // links valid in both directions.
            var pos = new POSITION<T>(null, v, head);
            if (head != null)
            {
                head.prev = pos;
            }
            head = pos;
        }
        /// <summary>
        /// GetTail and GetHead read v straight off the node, so on an empty list both throw
        /// NullReferenceException.
        /// </summary>
        public T GetTail()
        {
            return GetTailPosition().v;
        }
        public T GetHead()
        {
            return head.v;
        }
        public bool IsEmpty()
        {
            return head == null;
        }

        public void SetAt(POSITION<T> pos, T v)
        {
            pos.v = v;
        }


        /// <summary>
        /// Steps index times from the head. Index 2 on a, b, c gives the node holding c; an index
        /// at or past the count gives null, and a negative index gives the head.
        /// </summary>
        public POSITION<T>? FindIndex(int index)
        {
            var p = head;
            for (; index > 0 && p != null; p = p.next, index--) ;
            return p;
        }
        /// <summary>
        /// Returns the value at pos and moves pos to its successor. After the tail, pos becomes
        /// null, which is how the enumerator and callers' loops detect the end.
        /// </summary>
        public T GetNext(ref POSITION<T> pos)
        {
            var v = pos.v;
            pos = pos.next;
            return v;
        }
        public T GetPrev(ref POSITION<T> pos)
        {
            var v = pos.v;
            pos = pos.prev;
            return v;
        }
        public T GetAt(POSITION<T> pos)
        {
            return pos.v;
        }

        /// <summary>
        /// Each access walks from the head through FindIndex, so an out-of-range index ends in
        /// NullReferenceException rather than an index exception.
        /// </summary>
        public new T this[int index]
        {
            get => FindIndex(index).v;
            set => SetAt(FindIndex(index), value);
        }
        /// <summary>
        /// Compares node references, not values, and returns -1 for a node that can't be reached
        /// from head.
        /// </summary>
        public int IndexOf(POSITION<T> pos)
        {
            POSITION<T>? p = head;
            int i = 0;
            while (p != null)
            {
                if (p == pos) return i;
                i++;
                p = p.next;
            }
            return -1;
        }

        /// <summary>
        /// The new node takes pos's old prev. A pos with no prev must be the head; otherwise it
        /// isn't linked into this list, and the exception is raised before any link changes.
        /// </summary>
        public POSITION<T> InsertBefore(POSITION<T> pos, T v)
        {
            var novo = new POSITION<T>(pos.prev, v, pos);
            if (pos.prev == null)
            {
                if (pos != head)
                    throw new Exception("um");
                head = novo;
            }
            else
                pos.prev.next = novo;
            pos.prev = novo;
            return novo;
        }

        public void InsertAfter(POSITION<T> pos, T val)
        {
            var novo = new POSITION<T>(pos, val, pos.next);
            if (pos.next != null)
                pos.next.prev = novo;
            pos.next = novo;
        }

        /// <summary>
        /// Removes from the head one node at a time until RemoveAt has moved head to null.
        /// </summary>
        public void RemoveAll()
        {
            while (head != null)
                RemoveAt(head);
        }
        public void RemoveHead()
        {
            RemoveAt(GetHeadPosition());
        }
        public void RemoveTail()
        {
            RemoveAt(GetTailPosition());
        }
        /// <summary>
        /// Splices pos out by linking its neighbours to each other, or moves head when pos is
        /// first. pos keeps its own links, so a loop holding it can still step on with GetNext.
        /// </summary>
        public void RemoveAt(POSITION<T> pos)
        {
            var prev = pos.prev;
            var next = pos.next;

            if (prev == null)
            {
                if (pos != head)
                    throw new Exception("um");
                head = pos.next;
            }
            else
            {
                prev.next = pos.next;
            }
            if (next != null)
                next.prev = prev;
        }

        /// <summary>
        /// Counts by walking the whole chain; GetLength and GetSize return the same value.
        /// </summary>
        public int GetCount()
        {
            int count = 0;
            var p = head;
            while (p != null)
            {
                count++;
                p = p.next;
            }
            return count;
        }
        public int GetLength()
        {
            return GetCount();
        }
        public int GetSize()
        {
            return GetCount();
        }
        /// <summary>
        /// Copies values into a new array in head-to-tail order; an empty list gives the shared
        /// empty array.
        /// </summary>
        new internal T[] ToArray()
        {
            if (head == null)
                return Array.Empty<T>();
            var array = new T[GetCount()];
            var p = head;
            var i = 0;
            while (p != null)
            {
                array[i++] = p.v;
                p = p.next;
            }
            return array;
        }

        /// <summary>
        /// Returns the first node from the head for which equals(stored value, v) is true, or null
        /// when none matches.
        /// </summary>
        public POSITION<T> Find(T v, Func<T, T, bool> equals)
        {
            var p = head;
            while (p != null && !equals(p.v, v))
            {
                p = p.next;
            }
            return p;
        }
        /// <summary>
        /// Holds the next node to visit rather than a snapshot, so it reads the live list. Current
        /// is default(T) before the first MoveNext.
        /// </summary>
        private class Enumerator : IEnumerator<T>
        {
            private POSITION<T> pos;
            private T v;
            private readonly CList<T> list;

            public Enumerator(CList<T> src)
            {
                this.pos = src.GetHeadPosition();
                this.list = src;
            }

            public T Current => v;
            object IEnumerator.Current => v;
            public void Dispose() { }

            public bool MoveNext()
            {
                if (this.pos == null)
                    return false;
                // Copies the node's value into v and advances in one step, so pos already points
                // at the following node while Current is read.
                this.v = list.GetNext(ref pos);
                return true;
            }

            public void Reset()
            {
                this.pos = list.GetHeadPosition();
            }
        }
        public IEnumerator<T> GetEnumerator()
        {
            return new Enumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new Enumerator(this);
        }

    }

    public class CArray<T> : CObArray<T>
    {

        /// <summary>
        /// All elements live in this List&lt;T&gt;, and every member below reads or changes it
        /// directly.
        /// </summary>
        private readonly List<T> a = new List<T>();

        public void RemoveAll()
        {
            a.Clear();
        }

        public void Add(T v)
        {
            a.Add(v);
        }
        public new void SetAt(int i, T v)
        {
            a[i] = v;
        }

        public new T GetAt(int i)
        {
            return a[i];
        }

        public new int GetCount()
        {
            return a.Count;
        }
        public new int GetLength()
        {
            return a.Count;
        }

        public new int GetSize()
        {
            return a.Count;
        }

        /// <summary>
        /// Returns -1 for an empty array.
        /// </summary>
        public int GetUpperBound()
        {
            return a.Count - 1;
        }

        public new bool IsEmpty()
        {
            return a.Count == 0;
        }

        public new void InsertAt(int i, T v)
        {
            a.Insert(i, v);
        }
        /// <summary>
        /// Inserts v's elements one after another from i, keeping their order: inserting 2, 3 at 1
        /// into 1, 4 gives 1, 2, 3, 4.
        /// </summary>
        public new void InsertAt(int i, CArray<T> v)
        {
            int j = i;
            foreach (var e in v.a)
                a.Insert(j++, e);
        }
        public new void RemoveAt(int i)
        {
            a.RemoveAt(i);
        }

        public new void Append(CArray<T> v)
        {
            foreach (var vv in v.a)
                a.Add(vv);
        }
        public new T this[int index]
        {
            get => a[index];
            set => a[index] = value;
        }

        /// <summary>
        /// Shrinking drops elements from the end. Growing pads with default(T), which is null for
        /// reference types: a count of 3 set to 5 appends two defaults. A negative size throws from
        /// RemoveRange.
        /// </summary>
        public new void SetSize(int size)
        {
            var curr = a.Count;
            if (size < curr)
            {
                // need to truncate
                a.RemoveRange(size, curr - size);
            }
            else
            {
                    a.AddRange(Enumerable.Range(0, size - curr).Select(_ =>default(T)));
            }
        }

        /// <summary>
        /// Returns a new array, so later changes to this CArray don't show in it.
        /// </summary>
        new internal T[] ToArray()
        {
            return a.Select(x => x).ToArray();
        }

    }

    /// <summary>
    /// Both typed classes add no members to the class they extend.
    /// </summary>
    public class CTypedPtrArray<T> : CArray<T>
    {
    }

    public class CTypedPtrList<T> : CList<T>
    {
    }
}
