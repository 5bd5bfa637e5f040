/*
 * Simplifies a polyline by repeatedly dropping the interior vertex whose triangle with its two
 * neighbours has the smallest area. It stops when that area exceeds tolerance squared over two or
 * when only count vertices remain. MakePolyline turns the points into a doubly linked chain of CPt
 * nodes, CMinQueue keeps those nodes ordered by area, and a CPtMap holds the nodes still present
 * for crossing tests. With intersection avoidance on, a removal is refused if the shortcut from
 * the previous to the next vertex would cross the line itself or any of the given other polylines.
 * The polygon overload runs the polyline routine on the ring's polyline form. The polygon-set
 * overload simplifies each outer ring and hole against all the others on a copy, and writes back
 * only if every ring succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// 線條簡化器
    /// </summary>
    public class CSimplifyEngine
    {
        #region inner class
        /// <summary>
        /// One vertex in the linked chain: p is its point, Area is the triangle area it forms with
        /// Prev and Next, and Boundary is the box of the segment from p to Next. Both derived
        /// fields hold only after Setup has run.
        /// </summary>
        protected class CPt
        {
            public GeoPoint p = new GeoPoint();
            public double Area;
            public GeoBoundary Boundary = new GeoBoundary();
            public CPt Prev;
            public CPt Next;

            public CPt()
            {
                Area = 0;
                Prev = Next = null;
            }
            /// <summary>
            /// Must be rerun whenever Prev or Next changes, since both the box and the area depend
            /// on them. With no Next, the box shrinks to the point itself.
            /// </summary>
            public void Setup()
            {
                Boundary.west = Boundary.east = p.x;
                Boundary.south = Boundary.north = p.y;
                if (Next != null)
                {
                    if (Next.p.x < p.x)
                        Boundary.west = Next.p.x;
                    else
                        Boundary.east = Next.p.x;
                    if (Next.p.y < p.y)
                        Boundary.south = Next.p.y;
                    else
                        Boundary.north = Next.p.y;
                }

                if (Prev != null && Next != null)
                {
                    // Heron's formula on the three side lengths; for points (0,0),(1,1),(2,0) the
                    // sides are about 1.414, 1.414 and 2, which gives area 1. Rounding can take the
                    // product of nearly collinear points just below zero, which counts as zero.
                    double a, b, c, s;
                    a = Prev.p.Distance(p);
                    b = p.Distance(Next.p);
                    c = Next.p.Distance(Prev.p);
                    s = (a + b + c) / 2.0;
                    Area =  Math.Sqrt(Math.Max(0.0, s * (s - a) * (s - b) * (s - c)));
                }
                else
                {
                    // An end vertex gets 1.0 divided by 0.0, which is positive infinity. It
                    // therefore sorts after every interior vertex and lies above any removal
                    // threshold, including double.MaxValue.
                    Area = 1.0 / Math.Sin(0);
                }
            }
            /// <summary>
            /// Fills polyline with the one segment that would replace this vertex, from Prev to
            /// Next. For an end vertex it returns false and leaves polyline emptied.
            /// </summary>
            public bool GetRemoveSelfSegment(GeoPolyline polyline)
            {
                polyline.RemoveAll();
                if (Prev == null || Next == null)
                    return false;
                polyline.Buffer.Add(new GeoPoint(Prev.p));
                polyline.Buffer.Add(new GeoPoint(Next.p));
                return true;
            }

            /// <summary>
            /// Collects the vertices before this one, nearest first, so the result runs backwards
            /// along the line. Returns true only when at least two points were found.
            /// </summary>
            public bool GetPrePolyline(GeoPolyline polyline)
            {
                polyline.RemoveAll();
                for (CPt p = Prev; p != null; p = p.Prev)
                    polyline.Buffer.Add(new GeoPoint(p.p));
                return polyline.Count >= 2;
            }
            /// <summary>
            /// Works like GetPrePolyline but walks forward from Next, so the points keep the line's
            /// own order.
            /// </summary>
            public bool GetBexPolyline(GeoPolyline polyline)
            {
                polyline.RemoveAll();
                for (CPt p = Next; p != null; p = p.Next)
                    polyline.Buffer.Add(new GeoPoint(p.p));
                return polyline.Count >= 2;
            }
        }

        /// <summary>
        /// A set of nodes, keyed by reference, whose segments are tested for crossings.
        /// </summary>
        protected class CPtMap
        {
            /// <summary>
            /// True only after the polyline-list constructor; in that case Remove also sets the
            /// caller's reference to null.
            /// </summary>
            protected bool NeedRemove;
            protected Dictionary<CPt, CPt> Map = new Dictionary<CPt, CPt>();

            /// <summary>
            /// Holds the caller's own nodes, so removals from this map track the vertices dropped
            /// from the chain being simplified.
            /// </summary>
            public CPtMap(List<CPt> buffer)
            {
                if (buffer.Count > 0)
                {
                    Map = new Dictionary<CPt, CPt>(buffer.Count * 2);
                    for (int i = 0; i < buffer.Count; i++)
                        if (!Map.ContainsKey(buffer[i]))
                            Map.Add(buffer[i], buffer[i]);
                }
                NeedRemove = false;
            }

            /// <summary>
            /// Builds fresh node chains for the other polylines; any polyline with fewer than two
            /// points adds no nodes. A null list leaves the map empty, and the point total only
            /// sizes the dictionary.
            /// </summary>
            public CPtMap(List<GeoPolyline> pPolylines)
            {
                if (pPolylines != null)
                {
                    List<GeoPolyline> ps = pPolylines;
                    List<CPt> buffer = new List<CPt>();
                    int count = 0;
                    for (int i = 0; i < ps.Count; i++)
                        count += ps[i].Count;
                    if (count > 0)
                    {
                        Map = new Dictionary<CPt, CPt>(count * 2);
                        for (int i = 0; i < ps.Count; i++)
                        {
                            if (MakePolyline(ps[i], out buffer))
                            {
                                for (int j = 0; j < buffer.Count; j++)
                                {
                                    if (!Map.ContainsKey(buffer[j]))
                                        Map.Add(buffer[j], buffer[j]);
                                }
                            }
                        }
                    }
                    NeedRemove = true;
                }
                else
                {
                    NeedRemove = true;
                }
            }

            public int GetSize()
            {
                return Map.Count;
            }
            /// <summary>
            /// Returns false when key is not in the map. With the buffer constructor, the caller's
            /// reference is kept, which Simplify needs in order to read the removed node's
            /// neighbours afterwards.
            /// </summary>
            public bool Remove(ref CPt key)
            {
                if (Map.Remove(key))
                {
                    if (NeedRemove)
                        key = null;
                    return true;
                }

                return false;
            }
            /// <summary>
            /// Tests line against every segment formed by a node and its Next; nodes without Next
            /// add no segment. The boxes built by Setup screen out distant segments before the
            /// exact test.
            /// </summary>
            public bool IsIntersection(GeoLine line, bool allowEndPoint, CPt exceptPt)
            {
                GeoBoundary lineEnvelope = new GeoBoundary(line.Boundary);
                bool bFrom = false, bTo = false;
                CPt pt;
                GeoLine geoLine = new GeoLine();
                GeoPoint interP = new GeoPoint();
                CPt[] ptsInDictionary = Map.Values.ToArray();
                if (ptsInDictionary.Length > 0)
                {
                    for (int i = 0; i < ptsInDictionary.Length; i++)
                    {
                        pt = ptsInDictionary[i];
                        // Skips the two segments that meet at exceptPt: its own outgoing segment
                        // and the one leaving exceptPt.Prev.
                        if (exceptPt != null)
                        {
                            if (ReferenceEquals(exceptPt, pt) || ReferenceEquals(exceptPt.Prev, pt))
                                continue;
                        }
                        if (lineEnvelope.IntersectRect(pt.Boundary))// 先判斷圍框是否交集
                        {
                            if (pt.Next != null)
                            {
                                geoLine.From = new GeoPoint(pt.p);
                                geoLine.To = new GeoPoint(pt.Next.p);
                                bool bInt = line.IsIntersect(geoLine, true, interP, false);
                                if (bInt)
                                {
                                    // With allowEndPoint, each end of line may be touched once,
                                    // because the outer segments of the shortcut's own end
                                    // vertices meet it there. A second touch at the same end, or a
                                    // crossing anywhere else, counts as an intersection.
                                    if (allowEndPoint)
                                    {
                                        if (interP == line.From)
                                        {
                                            if (bFrom)
                                                return true;
                                            bFrom = true;
                                        }
                                        else if (interP == line.To)
                                        {
                                            if (bTo)
                                                return true;
                                            bTo = true;
                                        }
                                        else
                                            return true;
                                    }
                                    else
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// A priority queue kept as a list sorted by ascending Area. Pop takes the front, while
        /// Push and Remove search the list linearly.
        /// </summary>
        protected class CMinQueue
        {
            protected List<CPt> List = new List<CPt>();
            /// <summary>
            /// Sorts a new list holding the same nodes, so the caller's buffer order is unchanged.
            /// A null or empty buffer gives an empty queue.
            /// </summary>
            public CMinQueue(List<CPt> buffer)
            {
                List<CPt> newBuffer = new List<CPt>();
                if (buffer != null && buffer.Count > 0)
                {
                    for (int i = 0; i < buffer.Count; i++)
                        newBuffer.Add(buffer[i]);
                }
                QuickSortByArea_MinToMax(0, newBuffer.Count - 1, newBuffer);

                for (int i = 0; i < newBuffer.Count; i++)
                    List.Add(newBuffer[i]);
            }
            /// <summary>
            /// Partitions around the Area of buffer[left]: i moves up past smaller areas, j moves
            /// down past larger ones, misplaced pairs are swapped, and the pivot is then swapped
            /// into slot j. For areas 3,1,4,2, the first pass swaps 4 and 2, stops with j at 2, and
            /// gives 2,1,3,4 before recursing on each side.
            /// </summary>
            protected void QuickSortByArea_MinToMax(int left, int right, List<CPt> buffer)
            {
                if (left < right)
                {
                    CPt temp;
                    int i, j;
                    int pivot = left;
                    i = left;
                    j = right + 1;

                    while (true)
                    {
                        if (i + 1 < buffer.Count())
                            if (buffer[++i].Area < buffer[pivot].Area)
                                continue;
                        do { } while (j - 1 >= 0 && buffer[--j].Area > buffer[pivot].Area);
                        if (i >= j)
                            break;
                        temp = buffer[i];
                        buffer[i] = buffer[j];
                        buffer[j] = temp;
                    }

                    temp = buffer[left];
                    buffer[left] = buffer[j];
                    buffer[j] = temp;
                    QuickSortByArea_MinToMax(left, j - 1, buffer);
                    QuickSortByArea_MinToMax(j + 1, right, buffer);
                }
            }

            public CPt Pop()
            {
                if (List.Count > 0)
                {
                    CPt ret = List[0];
                    List.RemoveAt(0);
                    return ret;
                }
                else
                    return null;
            }
            /// <summary>
            /// Inserts before the first node with a strictly larger area, so a node with a tied
            /// area goes after the existing ones.
            /// </summary>
            public void Push(CPt p)
            {
                bool bDone = false;
                for (int i = 0; i < List.Count; i++)
                {
                    if (List[i].Area > p.Area)
                    {
                        List.Insert(i, p);
                        bDone = true;
                        break;
                    }
                }
                if (!bDone)
                    List.Add(p);
            }
            /// <summary>
            /// Finds the node by reference, since CPt does not override equality. Returns false
            /// when the node is absent.
            /// </summary>
            public bool Remove(CPt p)
            {
                bool bDone = false;
                int ix = List.IndexOf(p);
                if (ix >= 0)
                {
                    List.RemoveAt(ix);
                    bDone = true;
                }
                return bDone;
            }
        }
        #endregion inner class

        /// <summary>
        /// Copies each point into a new node, links each node to its neighbours, and runs Setup as
        /// soon as that node's own links are set. Fewer than two points give an empty buffer and
        /// false. With exactly two points, both nodes are ends and get infinite area.
        /// </summary>
        protected static bool MakePolyline(GeoPolyline polyline, out List<CPt> buffer)
        {
            buffer = new List<CPt>();

            if (polyline.Count < 2)
                return false;
            for (int i = 0; i < polyline.Count; i++)
            {
                CPt pt = new CPt();
                pt.p = new GeoPoint(polyline[i]);
                buffer.Add(pt);
            }
            for (int i = 0; i < buffer.Count; i++)
            {
                if (i == 0)
                {
                    buffer[i].Next = buffer[i + 1];
                }
                else if (i == buffer.Count - 1)
                {
                    buffer[i].Prev = buffer[i - 1];
                }
                else
                {
                    buffer[i].Prev = buffer[i - 1];
                    buffer[i].Next = buffer[i + 1];
                }
                buffer[i].Setup();
            }

            return true;
        }

        /// <summary>
        /// 簡化線條
        /// </summary>
        /// <param name="polyline">簡化線條物件</param>
        /// <param name="tolerance">簡化容忍值</param>
        /// <param name="avoidingIntersections">是否自動避開交錯</param>
        /// <param name="pAvoidingIntersectionPolylineBuffer">自動避開交錯線條物件集合</param>
        /// <param name="count">簡化後最少剩餘節點的量</param>
        /// <returns></returns>
        public static bool Simplify(GeoPolyline polyline, double tolerance, bool avoidingIntersections, List<GeoPolyline> pAvoidingIntersectionPolylineBuffer = null, long count = 0)
        {
            // Without a tolerance or a count, nothing could stop the loop, so the call fails.
            if (tolerance <= 0 && count <= 0)
                return false;

            // A line of two or fewer points has no interior vertex to drop.
            if (polyline.Count <= 2)
                return true;
            List<CPt> buffer;
            if (!MakePolyline(polyline, out buffer))
                return false;
            bool bDone = true;
            int i;
            CPt pLow;

            CPt head = buffer[0];
            // queue orders the candidates, map holds every vertex of this line for self-crossing
            // tests, inbox holds the other lines, and backpack parks vertices whose removal was
            // refused.
            CMinQueue queue = new CMinQueue(buffer);
            CPtMap map = new CPtMap(buffer);
            CPtMap inbox = new CPtMap(pAvoidingIntersectionPolylineBuffer);
            List<CPt> backpack = new List<CPt>();
            // Areas are compared with tolerance squared halved; tolerance 2 gives a threshold of
            // 2. With no tolerance only the count stops the loop.
            double at2 = (tolerance > 0) ? tolerance * tolerance / 2.0 : double.MaxValue;
            // Largest area removed so far, which keeps the area used by the stop test from going
            // back down. After vertices of area 1.0 and 1.8 are removed, a neighbour recomputed to
            // 1.2 is treated as 1.8.
            double minarea = 0.0;
            while (bDone && ((pLow = queue.Pop()) != null))
            {
                if (pLow.Area < minarea)
                    pLow.Area = minarea;
                else
                    minarea = pLow.Area;

                // Stops at the first vertex above the threshold, or at an end vertex, which only
                // surfaces once every interior vertex is removed or parked. It also stops when the
                // vertex count, ends included, has reached count; with count 0 that test never
                // fires, because both ends stay in map.
                if (minarea > at2 ||
                    pLow.Prev == null ||
                    pLow.Next == null ||
                    map.GetSize() <= count)
                {
                    break;
                }

                bool forget;
                GeoLine eliminated;
                if (avoidingIntersections)
                {
                    forget = false;
                    eliminated = new GeoLine(pLow.Prev.p, pLow.Next.p);
                    // The vertex's two segments are skipped, because the new line replaces them and
                    // both would always touch it.
                    if (!forget && map.IsIntersection(eliminated, true, pLow))
                        forget = true;
                    // Other lines are tested without the endpoint allowance, so even touching them
                    // at Prev or Next refuses the removal.
                    if (!forget && inbox.GetSize() > 0 && inbox.IsIntersection(eliminated, false, null))
                        forget = true;

                    // A refused vertex leaves the queue for backpack, and the loop goes on to the
                    // next smallest area.
                    if (forget)
                    {
                        backpack.Add(pLow);
                        continue;
                    }
                }

                // Once a removal goes ahead, the refused vertices return to the queue, because the
                // changed chain may no longer block them.
                if (backpack.Count > 0)
                {
                    for (i = 0; i < backpack.Count; i++)
                        queue.Push(backpack[i]);
                    backpack.Clear();
                }

                // Removing the vertex from map drops its segment from later crossing tests. pLow
                // stays set because map was built from buffer.
                map.Remove(ref pLow);

                CPt pPrev = (pLow == null ? null : pLow.Prev);
                CPt pNext = (pLow == null ? null : pLow.Next);
                // Relinks the neighbours around the removed vertex, recomputes their area and box,
                // and re-queues them so the queue order matches the new areas. For
                // (0,0),(1,1),(2,0),(3,0), dropping (1,1) leaves (2,0) between (0,0) and (3,0), so
                // its area becomes 0.
                if (pPrev != null)
                {
                    pPrev.Next = pNext;
                    pPrev.Setup();
                    // A neighbour missing from the queue clears bDone, which ends the loop and
                    // leaves polyline unchanged.
                    if (!queue.Remove(pPrev))
                        bDone = false;
                    queue.Push(pPrev);
                }
                if (pNext != null)
                {
                    pNext.Prev = pPrev;
                    pNext.Setup();
                    if (!queue.Remove(pNext))
                        bDone = false;
                    queue.Push(pNext);
                }
            }

            // Rewrites polyline by walking Next from the first node, which is never removed
            // because it is an end vertex.
            if (bDone)
            {
                polyline.RemoveAll();

                //head
                pLow = head;
                while (pLow != null)
                {
                    polyline.Buffer.Add(new GeoPoint(pLow.p));
                    pLow = pLow.Next;
                }
            }
            for (i = 0; i < buffer.Count; i++)
                buffer[i] = null;
            return true;
        }

        /// <summary>
        /// 簡化單Polygon
        /// </summary>
        /// <param name="polygon">簡化Polygon物件</param>
        /// <param name="tolerance">簡化容忍值</param>
        /// <param name="pAvoidingIntersectionPolygonBuffer">自動避開交錯Polygon集合</param>
        /// <param name="count">簡化後最少剩餘節點的量</param>
        /// <returns></returns>
        public static bool Simplify(GeoPolygon polygon, double tolerance, List<GeoPolygon> pAvoidingIntersectionPolygonBuffer = null, long count = 0)
        {
            // Always simplifies with intersection avoidance, against the other polygons when any
            // are given. count is raised by one to cover the last point of the polyline form,
            // which is dropped from the result below.
            GeoPolyline polyline = polygon.ConvertToPolyline();
            List<GeoPolyline> pAvoidingIntersectionPolylineBuffer = new List<GeoPolyline>();

            int i;
            if (pAvoidingIntersectionPolygonBuffer != null && pAvoidingIntersectionPolygonBuffer.Count > 0)
            {
                for (i = 0; i < pAvoidingIntersectionPolygonBuffer.Count; i++)
                    pAvoidingIntersectionPolylineBuffer.Add(pAvoidingIntersectionPolygonBuffer[i].ConvertToPolyline());
            }

            if (Simplify(polyline, tolerance, true, (pAvoidingIntersectionPolylineBuffer.Count > 0 ? pAvoidingIntersectionPolylineBuffer : null), (count > 0 ? count + 1 : 0)))
            {
                // Drops that last point of the simplified polyline before the points go back to
                // polygon.Buffer.
                polyline.Buffer.RemoveAt(polyline.Count - 1);
                Utility.Copy(polygon.Buffer, polyline.Buffer);
                return true;
            }
            return false;
        }

        /// <summary>
        /// 簡化集合Polygon
        /// </summary>
        /// <param name="polygonSet">簡化集合Polygon物件</param>
        /// <param name="tolerance">簡化容忍值</param>
        /// <returns></returns>
        public static bool Simplify(GeoPolygonSet polygonSet, double tolerance)
        {
            // Works on a copy and writes it back with CopyFrom only when every ring has
            // simplified; the first failure skips the remaining rings. A tolerance of zero or less
            // fails the first ring.
            GeoPolygonSet polygnSet = new GeoPolygonSet(polygonSet);

            bool bDone = true;

            int i, j;
            List<GeoPolygon> pAvoidingIntersectionPolygonBuffer = new List<GeoPolygon>();

            if (bDone)
            {
                if (polygnSet.Bounds.Count > 0)
                {
                    // Each outer ring is simplified against every other outer ring and every hole,
                    // so no shortcut may touch or cross them.
                    for (i = 0; bDone && i < polygnSet.Bounds.Count; i++)
                    {
                        pAvoidingIntersectionPolygonBuffer.Clear();
                        for (j = 0; j < polygnSet.Bounds.Count; j++)
                        {
                            if (i != j)
                                pAvoidingIntersectionPolygonBuffer.Add(new GeoPolygon(polygnSet.Bounds[j]));
                        }
                        for (j = 0; j < polygnSet.Holes.Count; j++)
                            pAvoidingIntersectionPolygonBuffer.Add(new GeoPolygon(polygnSet.Holes[j]));

                        bDone = Simplify(polygnSet.Bounds[i], tolerance, pAvoidingIntersectionPolygonBuffer.Count > 0 ? pAvoidingIntersectionPolygonBuffer : null);
                    }
                }
            }
            if (bDone)
            {
                if (polygnSet.Holes.Count > 0)
                {
                    // Holes are done after the outer rings, each checked against all outer rings
                    // and the other holes.
                    for (i = 0; bDone && i < polygnSet.Holes.Count; i++)
                    {
                        pAvoidingIntersectionPolygonBuffer.Clear();
                        for (j = 0; j < polygnSet.Bounds.Count; j++)
                            pAvoidingIntersectionPolygonBuffer.Add(new GeoPolygon(polygnSet.Bounds[j]));
                        for (j = 0; j < polygnSet.Holes.Count; j++)
                        {
                            if (i != j)
                                pAvoidingIntersectionPolygonBuffer.Add(new GeoPolygon(polygnSet.Holes[j]));
                        }

                        bDone = Simplify(polygnSet.Holes[i], tolerance, pAvoidingIntersectionPolygonBuffer.Count > 0 ? pAvoidingIntersectionPolygonBuffer : null);
                    }
                }
            }

            if (bDone)
                polygonSet.CopyFrom(polygnSet);

            return bDone;
        }
    }
}
