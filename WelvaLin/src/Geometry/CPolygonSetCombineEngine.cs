/*
 * Computes Boolean combinations of two polygon sets, each made of outer bounds plus holes:
 * intersection, union, and either difference, chosen by COMBINE_OP. Combine shifts both sets so
 * their joint bounding box is centered at the origin and snaps nearby vertices together. It then
 * loads each set into a CPolygonSetStruct, which keeps one circular doubly linked node ring per
 * polygon, indexed by the uniform grid in CSearchEngine. The two structures split each other's
 * edges at touches and crossings, label every node INSIDE, OUTSIDE or INTERSECTION against the
 * other set, and mark edges the operation drops. The kept edges are traced into closed rings,
 * sorted into bounds or holes by winding, and shifted back. Node insertions are only queued until
 * DoInsert, and after nodes change the grid must be rebuilt with MakeForLine or MakeForNode before
 * the next search.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// 多重 Polygon 聯集分割引擎
    /// </summary>
    internal class CPolygonSetCombineEngine
    {
        /// <summary>
        /// COMBINE_OP
        /// </summary>
        public enum COMBINE_OP
        {
            /// <summary>
            /// NONE
            /// </summary>
            NONE,
            /// <summary>
            /// AND
            /// </summary>
            AND,
            /// <summary>
            /// OR
            /// </summary>
            OR,
            /// <summary>
            /// SUBDST
            /// </summary>
            SUBDST,
            /// <summary>
            /// SUBSRC
            /// </summary>
            SUBSRC,
        }

        /// <summary>
        /// 計算角度
        /// </summary>
        /// <param name="node">CNode</param>
        static protected double CalcArg(GeoPoint v1, CNode node)
        {
            //角度
            GeoPoint v2 = node.GetNext().p - node.p;
            // The edge leaving node becomes a unit vector, so its dot product with v1 is the
            // cosine of the angle between them. v1 must also be unit length, and the caller
            // normalizes it.
            v2.Normalize();

            // Clamping to [-1, 1] stops a rounding result such as 1.0000000002 from making
            // Math.Acos return NaN. After conversion q lies in 0..180 degrees.
            double q = Math.Acos(Math.Max(-1.0, Math.Min(1.0, v1.x * v2.x + v1.y * v2.y)));
            q = Utility.RAD_to_DEG(q);
            q = Math.Abs(q);

            //檢查方向
            GeoPoint zdir = new GeoPoint(v1);
            // Acos cannot tell which side v2 lies on, so v1 is rotated both ways by q, and the
            // rotation that lands nearer to v2 decides the side. A nearer +q rotation keeps q;
            // otherwise 360 - q is returned, giving a turn angle in 0..360 in one fixed sense.
            // Example: if v2 is v1 rotated by -90, sd is 0 and td is larger, so 270 is returned.
            zdir.Rotate(q);
            GeoPoint sdir = new GeoPoint(v1);
            sdir.Rotate(-q);

            double td = v2.Distance(zdir); //Test Distance
            double sd = v2.Distance(sdir); //Src Distance (Base on use test distance)
            if (td < sd)
                return q;
            return 360 - q;
        }

        /// <summary>
        /// 轉換至區域半徑內, 第一點作為參考點
        /// </summary>
        static protected void AdjustPolygon(GeoPolygon polygon, double delta)
        {
            // Only rings that repeat their first point at the end and have more than three entries
            // are changed; any other ring, close points included, is left as it is. The closing
            // duplicate is dropped first, and then consecutive points are thinned.
            if (polygon.Count > 3 && polygon[0] == polygon[polygon.Count - 1])
            {
                //首尾重複, 須移除尾點
                polygon.Buffer.RemoveAt(polygon.Count - 1);
                //檢查點是否過於集中
                for (int i = polygon.Count - 2; i >= 0; i--)
                {
                    // The scan runs backward so a removal does not shift indexes still to be
                    // visited, and the last point is not compared with the first. Example with
                    // delta 0.5: (0,0),(0.2,0),(5,0),(5,5) loses (0,0), which is 0.2 from its
                    // successor.
                    if (polygon[i].Distance(polygon[i + 1]) <= delta)
                        polygon.Buffer.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// AdjustPolygonSet
        /// </summary>
        static protected void AdjustPolygonSet(GeoPolygonSet polygonSet, double delta)
        {
            // Applies AdjustPolygon in place to every bound and then to every hole; an empty list
            // is skipped.
            if (polygonSet.Bounds.Count > 0)
            {
                for (int i = 0; i < polygonSet.Bounds.Count; i++)
                    AdjustPolygon(polygonSet.Bounds[i], delta);
            }
            if (polygonSet.Holes.Count > 0)
            {
                for (int i = 0; i < polygonSet.Holes.Count; i++)
                    AdjustPolygon(polygonSet.Holes[i], delta);
            }
        }

        /// <summary>
        /// Combine
        /// </summary>
        public static bool Combine(double delta, COMBINE_OP op, GeoPolygonSet polygonSetA, GeoPolygonSet polygonSetB, out GeoPolygonSet polygonSet)
        {
            // The output starts as an empty set, so the caller receives a set even when nothing is
            // traced.
            polygonSet = new GeoPolygonSet();
            // Set true once tracing starts, and reset to false if any ring reaches a point with no
            // usable continuation; the shortcut path sets it true.
            bool bRet = false;
            // Becomes true only when both sets have at least one bound and the full splitting and
            // tracing path runs. Otherwise the shortcut results near the end are used.
            bool bDralSPolygonSet = false;

            //先檢查特殊狀況
            GeoPolygonSet polygonSetA2 = new GeoPolygonSet(polygonSetA);
            // Everything below works on these two new sets, not on the parameters.
            GeoPolygonSet polygonSetB2 = new GeoPolygonSet(polygonSetB);

            // The joint bounding box of both sets gives the center c. Both sets are shifted by -c
            // so coordinates sit around the origin, and the result is shifted back by +c at the
            // end.
            GeoBoundary b = polygonSetA2.Boundary;
            b.Union(polygonSetB2.Boundary);
            GeoPoint c = b.Center;

            polygonSetA2.Offset(c * -1);
            polygonSetB2.Offset(c * -1);

            //決定 delta
            if (delta <= 0)
            {
                // With no tolerance given, delta is the larger box side divided by 100000, capped
                // at 0.001. Example: a 500 x 200 box gives 0.005, which is capped to 0.001; a 20 x
                // 8 box gives 0.0002.
                delta = ((b.Width > b.Height) ? b.Width : b.Height) / 100000;
                if (delta > 0.001)
                    delta = 0.001;
            }

            //轉換至區域半徑內, 第一點作為參考點
            AdjustPolygonSet(polygonSetA2, delta / 2);
            AdjustPolygonSet(polygonSetB2, delta / 2);

            //開始比對
            if (polygonSetA2.Bounds.Count > 0 && polygonSetB2.Bounds.Count > 0)
            {
                //開始計算
                List<CNode> tempBuffer = new List<CNode>();
                // Both sets have bounds, so the full combine path runs.
                bDralSPolygonSet = true;

                CPolygonSetStruct lhp = new CPolygonSetStruct();
                CPolygonSetStruct rhp = new CPolygonSetStruct();
                // The set with more points is indexed first, by vertex, so that each vertex of the
                // smaller set can be snapped onto one of its vertices within delta. GetNearPoint
                // receives the vertex itself as its output point, so a match is copied into it.
                // lhp always holds A and rhp always holds B, whichever branch runs.
                if (polygonSetA2.PointCount > polygonSetB2.PointCount)
                {
                    // A's rings are reversed for SUBSRC, and B's rings for SUBDST.
                    lhp.Init(polygonSetA2, op == COMBINE_OP.SUBSRC);
                    lhp.MakeForNode();
                    for (int i = 0; i < polygonSetB2.Bounds.Count; i++)
                    {
                        GeoPolygon polygon = polygonSetB2.Bounds[i];
                        for (int j = 0; j < polygon.Count; j++)
                            lhp.GetNearPoint(polygon[j], delta, polygon[j]);
                    }
                    for (int i = 0; i < polygonSetB2.Holes.Count; i++)
                    {
                        GeoPolygon polygon = polygonSetB2.Holes[i];
                        for (int j = 0; j < polygon.Count; j++)
                            lhp.GetNearPoint(polygon[j], delta, polygon[j]);
                    }
                    // B is loaded only now, so its nodes are built from the coordinates just
                    // snapped onto A.
                    rhp.Init(polygonSetB2, op == COMBINE_OP.SUBDST);
                }
                else
                {
                    rhp.Init(polygonSetB2, op == COMBINE_OP.SUBDST);
                    rhp.MakeForNode();
                    for (int i = 0; i < polygonSetA2.Bounds.Count; i++)
                    {
                        GeoPolygon polygon = polygonSetA2.Bounds[i];
                        for (int j = 0; j < polygon.Count; j++)
                            rhp.GetNearPoint(polygon[j], delta, polygon[j]);
                    }
                    for (int i = 0; i < polygonSetA2.Holes.Count; i++)
                    {
                        GeoPolygon polygon = polygonSetA2.Holes[i];
                        for (int j = 0; j < polygon.Count; j++)
                            rhp.GetNearPoint(polygon[j], delta, polygon[j]);
                    }
                    // A is loaded only after its vertices were snapped onto B.
                    lhp.Init(polygonSetA2, op == COMBINE_OP.SUBSRC);
                }
                // Both grids are rebuilt by edge, so GetLine can find edges near a point.
                lhp.MakeForLine();
                rhp.MakeForLine();

                //插入: LHP 中所有 Node 要求與 RHP 中所有 Line 分割
                bool bDo = false;
                // First splitting pass. Each lhp vertex lying within delta of an rhp edge, but not
                // at that edge's end, is moved onto the nearest point of the closest such edge,
                // and that point is queued as a new rhp vertex. Touching geometry then shares the
                // same vertex coordinates.
                for (int i = 0; i < lhp.Count; i++)
                {
                    // GetLine returns rhp edges whose box meets the square of half-width delta
                    // around the vertex; each is then measured exactly.
                    if (rhp.GetLine(lhp[i].p, delta, tempBuffer) > 0)
                    {
                        GeoPoint pt = new GeoPoint(lhp[i].p);
                        GeoPoint npt = new GeoPoint();
                        GeoPoint npt2 = new GeoPoint();
                        GeoLine nLine = new GeoLine();
                        double nD = -1;
                        double d;
                        int nIndex = -1;
                        // Keeps the edge with the smallest distance no larger than delta; nD = -1
                        // means no candidate yet. npt receives the projected point and nLine the
                        // edge it lies on.
                        for (int j = 0; j < tempBuffer.Count; j++)
                        {
                            GeoLine used = tempBuffer[j].GetLine();
                            d = used.GetNearPoint(pt, npt2);
                            if (d <= delta)
                            {
                                if (nD == -1 || d < nD)
                                {
                                    nD = d;
                                    nIndex = j;
                                    npt.CopyFrom(npt2);
                                    nLine.CopyFrom(used);
                                }
                            }
                        }
                        if (nIndex != -1)
                        {
                            // When the nearest point is an end of the edge, the vertex already
                            // coincides with an existing vertex, and nothing is inserted.
                            if (npt != nLine.From && npt != nLine.To)
                            {
                                // The lhp vertex is moved so both sets hold the same coordinate;
                                // the rhp vertex is only queued until DoInsert.
                                lhp[i].p.CopyFrom(npt);
                                rhp.InsertNode(tempBuffer[nIndex], npt);
                                bDo = true;
                            }
                        }
                    }
                }
                // Vertices of lhp moved, so its edge boxes are rebuilt. rhp receives its queued
                // vertices before its grid is rebuilt, so the edge index includes them.
                if (bDo)
                {
                    lhp.MakeForLine();
                    rhp.DoInsert();
                    rhp.MakeForLine();
                }

                // Second pass, mirroring the first with roles swapped: rhp vertices near lhp edges
                // are moved onto them and queued into lhp.
                bDo = false;
                //插入: RHP 中所有 Node 要求與 LHP 中所有 Line 分割
                for (int i = 0; i < rhp.Count; i++)
                {
                    if (lhp.GetLine(rhp[i].p, delta, tempBuffer) > 0)
                    {
                        GeoPoint pt = new GeoPoint(rhp[i].p);
                        GeoPoint npt = new GeoPoint();
                        GeoPoint npt2 = new GeoPoint();
                        GeoLine nLine = new GeoLine();
                        double nD = -1;
                        double d;
                        int nIndex = -1;
                        for (int j = 0; j < tempBuffer.Count; j++)
                        {
                            GeoLine used = tempBuffer[j].GetLine();
                            d = used.GetNearPoint(pt, npt2);
                            if (d <= delta)
                            {
                                if (nD == -1 || d < nD)
                                {
                                    nD = d;
                                    nIndex = j;
                                    npt.CopyFrom(npt2);
                                    nLine.CopyFrom(used);
                                }
                            }
                        }
                        if (nIndex != -1)
                        {
                            if (npt != nLine.From && npt != nLine.To)
                            {
                                rhp[i].p.CopyFrom(npt);
                                lhp.InsertNode(tempBuffer[nIndex], npt);
                                bDo = true;
                            }
                        }
                    }
                }
                if (bDo)
                {
                    rhp.MakeForLine();
                    lhp.DoInsert();
                    lhp.MakeForLine();
                }

                // Classification walk over each lhp ring. The head gets its status against rhp,
                // then each edge is tested against nearby rhp edges. Crossings and overlaps are
                // queued as INTERSECTION vertices on both sides, and touching end nodes are
                // relabeled INTERSECTION. Inserts are only queued, so GetNext still follows the
                // ring as it was when the walk began.
                for (int i = 0; i < lhp.GetHeaderSize(); i++)
                {
                    CNode node = lhp.GetHeader(i);
                    node.Status = rhp.GetStatus(node.p);

                    GeoPoint pSkew = new GeoPoint();
                    CNode node2 = node;
                    do
                    {
                        bool bInto, bSkewMake;
                        bInto = bSkewMake = false;
                        GeoLine line = node2.GetLine();

                        //計算 Boundary
                        GeoBoundary boundary = line.Boundary;
                        // The edge box is widened by delta on every side, so rhp edges that only
                        // come within tolerance are still returned.
                        boundary.west -= delta;
                        boundary.east += delta;
                        boundary.south -= delta;
                        boundary.north += delta;

                        CNode node3;
                        if (rhp.GetLine(boundary, tempBuffer) > 0)
                        {
                            for (int j = 0; j < tempBuffer.Count; j++)
                            {
                                GeoLine used = tempBuffer[j].GetLine();
                                // For a crossing, pSkew holds the crossing point afterwards. The
                                // collinear branch reuses pSkew as scratch for its projections.
                                GEO_STATUS status = line.Intersect(used, pSkew);
                                switch (status)
                                {
                                    // Overlapping edges: each of the four end points, two from
                                    // line and two from used, is projected onto the other edge. A
                                    // projection within delta that lies more than delta from both
                                    // ends of the other edge becomes a queued INTERSECTION vertex
                                    // there. A projection near an end only relabels that end node.
                                    case GEO_STATUS.COLLINEAR:
                                        {
                                            double d, d2;

                                            //檢查 from 是否 common
                                            if (used.GetNearPoint(line.From, pSkew) <= delta)
                                            {
                                                d = pSkew.Distance(used.From);
                                                d2 = pSkew.Distance(used.To);
                                                if (d > delta && d2 > delta)
                                                {
                                                    // A point is queued only when it is at least delta
                                                    // from both current vertices of the rhp edge, so
                                                    // near-duplicates are not added.
                                                    if (tempBuffer[j].p.Distance(pSkew) >= delta && tempBuffer[j].GetNext().p.Distance(pSkew) >= delta)
                                                        rhp.InsertNode(tempBuffer[j], pSkew, STATUS.INTERSECTION, delta);
                                                }
                                                else //有 Node 可補
                                                {
                                                    if (d <= delta)
                                                        tempBuffer[j].Status = STATUS.INTERSECTION;
                                                    else if (d2 <= delta)
                                                        tempBuffer[j].GetNext().Status = STATUS.INTERSECTION;
                                                }
                                                // The lhp start node is marked when the projection
                                                // lands on it within tolerance.
                                                if (line.From.Distance(pSkew) <= delta)
                                                    node2.Status = STATUS.INTERSECTION;
                                            }
                                            if (used.GetNearPoint(line.To, pSkew) <= delta)
                                            {
                                                d = pSkew.Distance(used.From);
                                                d2 = pSkew.Distance(used.To);
                                                if (d > delta && d2 > delta)
                                                {
                                                    if (tempBuffer[j].p.Distance(pSkew) >= delta && tempBuffer[j].GetNext().p.Distance(pSkew) >= delta)
                                                        rhp.InsertNode(tempBuffer[j], pSkew, STATUS.INTERSECTION, delta);
                                                }
                                                else //有 Node 可補
                                                {
                                                    if (d <= delta)
                                                        tempBuffer[j].Status = STATUS.INTERSECTION;
                                                    else if (d2 <= delta)
                                                        tempBuffer[j].GetNext().Status = STATUS.INTERSECTION;
                                                }
                                                if (line.To.Distance(pSkew) <= delta)
                                                    node2.GetNext().Status = STATUS.INTERSECTION;
                                            }
                                            if (line.GetNearPoint(used.From, pSkew) <= delta)
                                            {
                                                d = pSkew.Distance(line.From);
                                                d2 = pSkew.Distance(line.To);
                                                if (d > delta && d2 > delta)
                                                {
                                                    if (node2.p.Distance(pSkew) >= delta && node2.GetNext().p.Distance(pSkew) >= delta)
                                                    {
                                                        lhp.InsertNode(node2, pSkew, STATUS.INTERSECTION, delta);
                                                        // bSkewMake records that this edge now has a queued
                                                        // vertex, so the next node's status is recomputed
                                                        // rather than inherited.
                                                        bSkewMake = true;
                                                    }
                                                }
                                                else //有 Node 可補
                                                {
                                                    if (d <= delta)
                                                        node2.Status = STATUS.INTERSECTION;
                                                    else if (d2 <= delta)
                                                    {
                                                        node2.GetNext().Status = STATUS.INTERSECTION;
                                                        // bInto records that the next lhp node was just
                                                        // marked INTERSECTION, so the propagation step below
                                                        // leaves its status alone.
                                                        bInto = true;
                                                    }
                                                }
                                                if (used.From.Distance(pSkew) <= delta)
                                                    tempBuffer[j].Status = STATUS.INTERSECTION;
                                            }
                                            if (line.GetNearPoint(used.To, pSkew) <= delta)
                                            {
                                                d = pSkew.Distance(line.From);
                                                d2 = pSkew.Distance(line.To);
                                                if (d > delta && d2 > delta)
                                                {
                                                    if (node2.p.Distance(pSkew) >= delta && node2.GetNext().p.Distance(pSkew) >= delta)
                                                    {
                                                        lhp.InsertNode(node2, pSkew, STATUS.INTERSECTION, delta);
                                                        bSkewMake = true;
                                                    }
                                                }
                                                else //有 Node 可補
                                                {
                                                    if (d <= delta)
                                                        node2.Status = STATUS.INTERSECTION;
                                                    else if (d2 <= delta)
                                                    {
                                                        node2.GetNext().Status = STATUS.INTERSECTION;
                                                        bInto = true;
                                                    }
                                                }
                                                if (used.To.Distance(pSkew) <= delta)
                                                    tempBuffer[j].GetNext().Status = STATUS.INTERSECTION;
                                            }
                                        }
                                        break;
                                    // Parallel edges, and segments whose lines cross outside both
                                    // segments, add nothing.
                                    case GEO_STATUS.PARALLEL:
                                        break;
                                    case GEO_STATUS.SKEW_NO_CROSS:
                                        break;
                                    case GEO_STATUS.SKEW_CROSS:
                                        {
                                            // A proper crossing. If it falls exactly on an end of
                                            // either edge, that end node is relabeled. Otherwise a
                                            // vertex is queued on that edge, unless it would sit
                                            // within delta of one of the edge's vertices.
                                            if (line.From == pSkew)
                                                node2.Status = STATUS.INTERSECTION;
                                            else if (line.To == pSkew)
                                                node2.GetNext().Status = STATUS.INTERSECTION;
                                            else
                                            {
                                                if (node2.p.Distance(pSkew) >= delta && node2.GetNext().p.Distance(pSkew) >= delta)
                                                {
                                                    lhp.InsertNode(node2, pSkew, STATUS.INTERSECTION, delta);
                                                    bSkewMake = true;
                                                }
                                            }
                                            if (used.From == pSkew)
                                                tempBuffer[j].Status = STATUS.INTERSECTION;
                                            else if (used.To == pSkew)
                                                tempBuffer[j].GetNext().Status = STATUS.INTERSECTION;
                                            else
                                            {
                                                if (tempBuffer[j].p.Distance(pSkew) >= delta &&
                                                    tempBuffer[j].GetNext().p.Distance(pSkew) >= delta)
                                                    rhp.InsertNode(tempBuffer[j], pSkew, STATUS.INTERSECTION, delta);
                                            }
                                        }
                                        break;
                                    default:
                                        break;
                                }
                            }
                        }

                        // Status propagation. After an edge that met no rhp geometry, the next
                        // node inherits the current status, since a clean edge cannot change
                        // sides. After an intersection, or when a crossing was queued, the status
                        // is recomputed with rhp.GetStatus. The ring's head is not overwritten,
                        // and neither is a next node marked by a collinear touch (bInto).
                        node3 = node2.GetNext();
                        if (node3 != node && bInto == false)
                        {
                            if (bSkewMake)
                                node3.Status = rhp.GetStatus(node3.p);
                            else
                            {
                                if (node2.Status == STATUS.INTERSECTION)
                                    node3.Status = rhp.GetStatus(node3.p);
                                else
                                    node3.Status = node2.Status;
                            }
                        }

                        node2 = node3;
                    } while (node2 != node);
                }
                // The queued intersection vertices are linked into both rings now that the walk is
                // finished.
                lhp.DoInsert();
                rhp.DoInsert();

                //校正狀態
                for (int i = 0; i < rhp.GetHeaderSize(); i++)
                {
                    CNode node = rhp.GetHeader(i);
                    CNode node2 = node;
                    do
                    {
                        if (node2.Status == STATUS.UNKNOW)
                        {
                            STATUS status = node2.GetPrev().Status;
                            if (status == STATUS.INTERSECTION || status == STATUS.UNKNOW)
                                node2.Status = lhp.GetStatus(node2.p);
                            else
                                node2.Status = status;
                        }
                        node2 = node2.GetNext();
                    } while (node2 != node);
                }

                // Grids are rebuilt by vertex, because the searches from here on go through
                // GetNode, which finds nodes by their own point.
                lhp.MakeForNode();
                rhp.MakeForNode();

                //刪除不用的 Segment
                lhp.RemoveNouseSegment(op, true, rhp, delta);
                rhp.RemoveNouseSegment(op, false, lhp, delta);

                //開始整併 PolygonSet
                bRet = true;
                GeoPoint p = new GeoPoint();

                // Continuations are matched within a window 1000 times smaller than delta, so only
                // vertices that coincide after snapping and splitting count as joined.
                double offset = delta / 1000;

                //反推回來其實是 vs GeoPolygon
                //但目的是多個 GeoPolygon 的交際測試, 也只能使用 LH 和 RH 的組合
                CNode pNode = null;
                // Tracing picks an unvisited kept edge, from lhp first and then from rhp, and
                // follows kept edges until the ring returns to its start point. The loop ends when
                // neither structure has an unvisited kept edge left.
                while (true)
                {
                    pNode = lhp.FindNode(op, true, rhp, delta);//從左邊找看看
                    if (pNode == null)
                        pNode = rhp.FindNode(op, false, lhp, delta);//在從右邊找
                    if (pNode == null)
                        break;

                    //找到 pNode
                    List<GeoPoint> pl = new List<GeoPoint>();
                    // The ring's point list starts at the chosen edge's start, and each step
                    // appends the end point of the edge walked.
                    pl.Add(new GeoPoint(pNode.p));

                    while (pNode != null)
                    {
                        // Marking the edge visited before moving on keeps it out of this ring's
                        // later steps and out of later rings.
                        pNode.get = true;

                        //有沒有辦法走
                        GeoPoint np2 = pNode.GetNext().p;
                        // Reaching the start point again closes the ring. A ring of two or fewer
                        // points is dropped; otherwise clockwise winding makes it a bound and the
                        // other winding a hole.
                        if (np2 == pl[0])
                        {
                            //回到自己的原點
                            if (pl.Count <= 2)
                                break;
                            //找到
                            if (Utility.IsClockwise(pl))
                                polygonSet.Bounds.Add(new GeoPolygon(pl));
                            else
                                polygonSet.Holes.Add(new GeoPolygon(pl));
                            break;
                        }

                        pl.Add(np2);
                        // p is the unit direction of the edge just walked; CalcArg uses it to rank
                        // the next candidates.
                        p = np2 - pNode.p;
                        p.Normalize();


                        // Each GetNode call clears buffer, so the results of each structure are
                        // copied into tempBuffer before the next search. Candidates are unvisited
                        // kept edges of either structure that begin at np2.
                        tempBuffer.Clear();
                        List<CNode> buffer = new List<CNode>();
                        if (lhp.GetNode(np2, offset, buffer, op, true, rhp) > 0)
                        {
                            for (int j = 0; j < buffer.Count; j++) tempBuffer.Add(buffer[j]);
                        }
                        if (rhp.GetNode(np2, offset, buffer, op, false, lhp) > 0)
                        {
                            for (int j = 0; j < buffer.Count; j++) tempBuffer.Add(buffer[j]);
                        }




                        // pNode is cleared, so with no candidate the inner loop ends, that ring's
                        // points are discarded and the method reports false. Tracing of other
                        // rings continues.
                        pNode = null;
                        if (tempBuffer.Count > 0)
                        {
                            //還有路
                            //計算轉向 (正交叉積)
                            for (int j = 0; j < tempBuffer.Count; j++)
                            {
                                // An edge ending at the ring's start point is taken first, which
                                // closes the ring on the next step.
                                if (tempBuffer[j].GetNext().p == pl[0])
                                {
                                    pNode = tempBuffer[j];
                                    break;
                                }
                            }
                            if (pNode == null)
                            {
                                //還是沒有找到
                                if (tempBuffer.Count > 1)
                                {
                                    // Otherwise the candidates are ordered by their turn angle
                                    // from the incoming direction with an exchange sort, and the
                                    // smallest angle is followed. Example: angles 270 and 90 are
                                    // swapped, so the 90-degree edge is taken.
                                    List<double> arges = new List<double>();
                                    for (int j = 0; j < tempBuffer.Count; j++)
                                        arges.Add(CalcArg(p, tempBuffer[j]));
                                    //sort arges
                                    for (int j = 0; j < tempBuffer.Count - 1; j++)
                                    {
                                        for (int k = j + 1; k < tempBuffer.Count; k++)
                                        {
                                            if (arges[j] > arges[k])
                                            {
                                                CNode t = tempBuffer[j];
                                                tempBuffer[j] = tempBuffer[k];
                                                tempBuffer[k] = t;
                                                double a = arges[j];
                                                arges[j] = arges[k];
                                                arges[k] = a;
                                            }
                                        }
                                    }
                                    pNode = tempBuffer[0];
                                }
                                else
                                    pNode = tempBuffer[0];

                            }
                        }
                        else
                        {
                            //只能中斷
                            bRet = false;
                        }
                    }
                }
            }


            // Shortcut when at least one set has no bounds. NONE and AND give an empty set; OR
            // returns whichever set has bounds. SUBDST returns A, and SUBSRC returns B, when that
            // set has bounds. The returned set is the shifted working set, so it is shifted back
            // below just like a traced result.
            if (!bDralSPolygonSet)
            {
                switch (op)
                {
                    case COMBINE_OP.NONE:
                        break;
                    case COMBINE_OP.AND:
                        break;
                    case COMBINE_OP.OR:
                        if (polygonSetA2.Bounds.Count > 0)
                            polygonSet = polygonSetA2;
                        else if (polygonSetB2.Bounds.Count > 0)
                            polygonSet = polygonSetB2;
                        break;
                    case COMBINE_OP.SUBDST:
                        if (polygonSetA2.Bounds.Count > 0)
                            polygonSet = polygonSetA2;
                        break;
                    case COMBINE_OP.SUBSRC:
                        if (polygonSetB2.Bounds.Count > 0)
                            polygonSet = polygonSetB2;
                        break;
                }
                bRet = true;
            }

            //復原起始位置
            polygonSet.Offset(c);

            // True when the shortcut ran or every traced ring closed; false if any ring reached a
            // dead end.
            return bRet;
        }

        /// <summary>
        /// Combine
        /// </summary>
        public static bool Combine(double delta, COMBINE_OP op, GeoPolygon polygonA, GeoPolygon polygonB, out GeoPolygonSet polygonSet)
        {
            // Wraps each polygon in its own set and runs the set version with the same tolerance
            // and operation.
            return Combine(delta, op, new GeoPolygonSet(polygonA), new GeoPolygonSet(polygonB), out polygonSet);
        }

        // =========================

        protected class CNode
        {
            /// <summary>
            /// The node's point; the node also stands for the edge from this point to the next
            /// node's point.
            /// </summary>
            public GeoPoint p;
            /// <summary>
            /// Side of the other set this point lies on; UNKNOW unless the constructor is given a
            /// status.
            /// </summary>
            public STATUS Status;
            /// <summary>
            /// Cached box of the outgoing edge, refreshed by ResetBoundary. Edge searches test
            /// against it, so after a point moves it stays stale until MakeForLine runs.
            /// </summary>
            public GeoBoundary Boundary = new GeoBoundary();
            /// <summary>
            /// Links forming a circular ring: Init closes each ring, and DoInsert splices new nodes
            /// in.
            /// </summary>
            public CNode pPrev;
            public CNode pNext;
            /// <summary>
            /// Visited or excluded flag. It is set when an edge is traced or discarded, and checked
            /// by FindNode and by the filtered GetNode.
            /// </summary>
            public bool get;

            /// <summary>
            /// contructor
            /// </summary>
            /// <param name="p">point</param>
            /// <param name="status">status</param>
            public CNode(GeoPoint p, STATUS status = STATUS.UNKNOW)
            {
                this.p = new GeoPoint(p);
                get = false;
                Status = status;
            }

            /// <summary>
            /// reset boundary
            /// </summary>
            public void ResetBoundary()
            {
                Boundary = GetLine().Boundary;
            }

            /// <summary>
            /// line
            /// </summary>
            public GeoLine GetLine()
            {
                // The edge from this node to the next one; pNext must be set, as it is for each
                // node placed by Init or DoInsert.
                CNode next = GetNext();
                return new GeoLine(this.p, next.p);
            }

            /// <summary>
            /// next node
            /// </summary>
            public CNode GetNext()
            {
                return pNext;
            }

            /// <summary>
            /// prev node
            /// </summary>
            public CNode GetPrev()
            {
                return pPrev;
            }
        }

        /// <summary>
        /// Holds one polygon set as linked node rings with a grid index over them. It answers the
        /// queries the combine step needs: nearby edges or vertices, a point's side relative to the
        /// set, whether an edge is kept for an operation, and queued vertex insertion.
        /// </summary>
        protected class CPolygonSetStruct
        {
            /// <summary>
            /// Pending vertices for one edge, keyed by the edge's start node; filled during the
            /// splitting passes and applied by DoInsert.
            /// </summary>
            protected class CInsertNodeCmd
            {
                public CNode pNode;
                public List<GeoPoint> Points = new List<GeoPoint>();
                public List<STATUS> statuss = new List<STATUS>();

                public CInsertNodeCmd(CNode pNode)
                {
                    this.pNode = pNode;
                }

                /// <summary>
                /// A point within delta of one already queued is ignored, so the first status given
                /// wins. With delta 0, only exact repeats are dropped.
                /// </summary>
                public void InsertPoint(GeoPoint p, STATUS status, double delta)
                {
                    bool b = true;
                    if (Points.Count > 0)
                    {
                        for (int i = 0; i < Points.Count; i++)
                        {
                            if (Points[i].Distance(p) <= delta)
                            {
                                b = false;
                                break;
                            }
                        }
                    }
                    if (b)
                    {
                        Points.Add(new GeoPoint(p));
                        statuss.Add(status);
                    }
                }
            }

            /// <summary>
            /// Uniform grid over the set's bounding box. Each cell lists nodes, either by their
            /// point (MakeForNode) or under every cell their edge box overlaps (MakeForLine). Both
            /// modes share Data, so the last build decides what the searches see.
            /// </summary>
            protected class CSearchEngine
            {
                #region Private Data

                protected CPolygonSetStruct PolygonSetStruct;
                protected double CellSize;
                protected long Cols;
                protected long Rows;
                /// <summary>
                /// One list per cell, addressed by row * Cols + col; a null entry means an empty
                /// cell.
                /// </summary>
                protected List<CNode>[] Data;

                /// <summary>
                /// Clears the cell lists but keeps the array and the grid size.
                /// </summary>
                protected void RemoveData()
                {
                    if (Data != null)
                    {
                        for (int i = 0; i < Data.Length; i++)
                            Data[i] = null;
                    }
                }

                protected long GetIndex(long row, long col)
                {
                    return row * Cols + col;
                }

                /// <summary>
                /// Maps a point to a cell from the integer part of its offset from the south-west
                /// corner, in cell units. Points outside the box are clamped to the nearest border
                /// cell, so searches reaching past the box still land on cells in range.
                /// </summary>
                protected void GetRowCol(GeoPoint p, out long row, out long col)
                {
                    double dTemp = 0;
                    double dRow = 0;
                    double dCol = 0;

                    dTemp = Utility.Modf((p.y - Boundary.south) / CellSize, ref dRow);
                    dTemp = Utility.Modf((p.x - Boundary.west) / CellSize, ref dCol);

                    //保護
                    if (dRow < 0) dRow = 0;
                    if (dRow >= Rows) dRow = Rows - 1;
                    if (dCol < 0) dCol = 0;
                    if (dCol >= Cols) dCol = Cols - 1;

                    row = (long)dRow;
                    col = (long)dCol;
                }

                protected GeoBoundary Boundary = new GeoBoundary();

                #endregion Private Data

                /// <summary>
                /// contructor
                /// </summary>
                public CSearchEngine(CPolygonSetStruct polygonSetStruct)
                {
                    PolygonSetStruct = polygonSetStruct;
                    CellSize = 0;
                    Cols = Rows = 0;
                    Data = null;
                }

                /// <summary>
                /// 初始化
                /// </summary>
                public void Init()
                {
                    // The cell size starts as the average edge length: the total length of all
                    // rings divided by the point count. Each ring is treated as closed, so its
                    // last point pairs with its first.
                    RemoveAll();

                    GeoPolygonSet polygonSet = PolygonSetStruct.PolygonSet;

                    //計算 boundary
                    Boundary = polygonSet.Boundary;
                    //計算平均線段長度
                    double offset = 0;
                    for (int i = 0; i < polygonSet.Bounds.Count; i++)
                    {
                        GeoPolygon polygon = polygonSet.Bounds[i];
                        for (int j = 0; j < polygon.Count; j++)
                        {
                            int n = (j + 1) % polygon.Count;
                            double d = polygon[j].Distance(polygon[n]);
                            offset += d;
                        }
                    }
                    for (int i = 0; i < polygonSet.Holes.Count; i++)
                    {
                        GeoPolygon polygon = polygonSet.Holes[i];
                        for (int j = 0; j < polygon.Count; j++)
                        {
                            int n = (j + 1) % polygon.Count;
                            double d = polygon[j].Distance(polygon[n]);
                            offset += d;
                        }
                    }
                    // A set with zero total length or no points returns with no grid built.
                    if (offset == 0)
                        return;

                    int iCount = polygonSet.PointCount;
                    if (iCount == 0)
                        return;

                    // Example: a 4 x 2 rectangle has length 12 over 4 points, so offset becomes 3.
                    offset /= iCount;

                    double cols = 0, rows, dCount, dTemp, dOffset;

                    dTemp = Boundary.Width / offset;
                    rows = Boundary.Height / offset;
                    // If cells of average-edge size would exceed 10000, the cell size is chosen to
                    // give about 10000 cells with the box's aspect ratio. Example: a 1000 x 250
                    // box with average edge 1 would need 250000 cells. CellSize = 1000 /
                    // sqrt(10000 * 4) = 5, giving 200 x 50 = 10000 cells. A 20 x 10 box keeps
                    // CellSize 1 and has 200 cells.
                    if (dTemp * rows > 10000)
                        CellSize = Boundary.Width / Math.Sqrt(10000 *
                            Boundary.Width / Boundary.Height);
                    else
                        CellSize = offset;

                    // Column and row counts round up when the box is not a whole number of cells,
                    // so the far side is covered; width 10.5 with cell size 1 gives 11 columns.
                    dOffset = Boundary.Width / CellSize;
                    dTemp = Utility.Modf(dOffset, ref cols);
                    if (dTemp > 0)
                        cols++;
                    dOffset = Boundary.Height / CellSize;
                    dTemp = Utility.Modf(dOffset, ref rows);
                    if (dTemp > 0)
                        rows++;

                    Cols = (long)cols;
                    Rows = (long)rows;
                    dCount = cols * rows;
                    Data = new List<CNode>[(long)dCount];

                    for (int i = 0; i < (long)dCount; i++)
                        Data[i] = null;
                }

                public void RemoveAll()
                {
                    RemoveData();
                    Data = null;

                    Boundary.SetNULL();
                    CellSize = 0;
                    Cols = Rows = 0;
                }

                /// <summary>
                /// Edge index: each node's edge box is refreshed, and the node is added to every
                /// cell the box overlaps, so a long edge appears in many cells.
                /// </summary>
                public void MakeForLine()
                {
                    RemoveData();
                    for (int i = 0; i < PolygonSetStruct.Nodes.Count; i++)
                    {
                        PolygonSetStruct.Nodes[i].ResetBoundary();
                        GeoBoundary b = PolygonSetStruct.Nodes[i].Boundary;

                        long west, east, north, south, j, k;
                        GetRowCol(new GeoPoint(b.west, b.south), out west, out south);
                        GetRowCol(new GeoPoint(b.east, b.north), out east, out north);
                        for (j = west; j <= east; j++)
                        {
                            for (k = south; k <= north; k++)
                            {
                                long index = GetIndex(j, k);
                                if (Data[index] == null)
                                    Data[index] = new List<CNode>();
                                Data[index].Add(PolygonSetStruct.Nodes[i]);
                            }
                        }
                    }
                }

                /// <summary>
                /// Vertex index: each node goes into the single cell that holds its point.
                /// </summary>
                public void MakeForNode()
                {
                    RemoveData();
                    for (int i = 0; i < PolygonSetStruct.Nodes.Count; i++)
                    {
                        long row, col;
                        GetRowCol(PolygonSetStruct.Nodes[i].p, out row, out col);
                        long index = GetIndex(row, col);
                        if (Data[index] == null)
                            Data[index] = new List<CNode>();
                        Data[index].Add(PolygonSetStruct.Nodes[i]);
                    }
                }

                /// <summary>
                /// Collects nodes whose edge box overlaps the viewport. The used dictionary stops a
                /// node listed in several cells from being checked or returned twice.
                /// </summary>
                public int GetLine(GeoBoundary viewport, List<CNode> buffer)
                {
                    buffer.Clear();

                    long west, east, north, south, r, c;
                    GetRowCol(new GeoPoint(viewport.west, viewport.south), out west, out south);
                    GetRowCol(new GeoPoint(viewport.east, viewport.north), out east, out north);

                    Dictionary<CNode, bool> used = new Dictionary<CNode, bool>();
                    for (r = west; r <= east; r++)
                    {
                        for (c = south; c <= north; c++)
                        {
                            long index = GetIndex(r, c);
                            if (index >= 0 && Data[index] != null)
                            {
                                List<CNode> list = Data[index];
                                for (int i = 0; i < list.Count; i++)
                                {
                                    if (used.ContainsKey(list[i]) == false)
                                    {
                                        if (list[i].Boundary.IntersectRect(viewport))
                                            buffer.Add(list[i]);
                                        used.Add(list[i], true);
                                    }
                                }
                            }
                        }
                    }
                    return buffer.Count;
                }

                /// <summary>
                /// Collects nodes whose point lies in the square of half-width delta around p. With
                /// delta 0 or less, only an exact point match counts. The square test accepts
                /// corner points up to delta * sqrt(2) away.
                /// </summary>
                public int GetNode(GeoPoint p, double delta, List<CNode> buffer)
                {
                    buffer.Clear();

                    GeoBoundary viewport = new GeoBoundary(p.x - delta, p.y - delta, p.x + delta, p.y + delta);
                    long west, east, north, south, r, c;
                    GetRowCol(new GeoPoint(viewport.west, viewport.south), out west, out south);
                    GetRowCol(new GeoPoint(viewport.east, viewport.north), out east, out north);

                    Dictionary<CNode, bool> used = new Dictionary<CNode, bool>();
                    for (r = west; r <= east; r++)
                    {
                        for (c = south; c <= north; c++)
                        {
                            long index = GetIndex(r, c);
                            if (index >= 0 && Data[index] != null)
                            {
                                List<CNode> list = Data[index];
                                for (int i = 0; i < list.Count; i++)
                                {
                                    if (used.ContainsKey(list[i]) == false)
                                    {
                                        if (delta > 0)
                                        {
                                            if (viewport.PtInRect(list[i].p))
                                                buffer.Add(list[i]);
                                        }
                                        else
                                        {
                                            if (p == list[i].p)
                                                buffer.Add(list[i]);
                                        }
                                        used.Add(list[i], true);
                                    }
                                }
                            }
                        }
                    }
                    return buffer.Count;
                }
            }

            #region Private Data

            /// <summary>
            /// Nodes lists every node of every ring, inserted ones included, in the order they were
            /// added.
            /// </summary>
            protected CSearchEngine SearchEngine;
            protected List<CNode> Nodes = new List<CNode>();
            /// <summary>
            /// First node of each ring. A header stays in its ring, since inserts are placed after
            /// a node, so it remains the entry point for ring walks.
            /// </summary>
            protected List<CNode> Header = new List<CNode>();
            /// <summary>
            /// Pending inserts, one command per edge start node.
            /// </summary>
            protected Dictionary<CNode, CInsertNodeCmd> InsertNodeCmds = new Dictionary<CNode, CInsertNodeCmd>();
            /// <summary>
            /// The loaded set; GetStatus runs its point-in-set tests against it.
            /// </summary>
            public GeoPolygonSet PolygonSet = new GeoPolygonSet();

            #endregion Private Data

            /// <summary>
            /// constructor
            /// </summary>
            public CPolygonSetStruct()
            {
                // The search engine keeps a reference back to this structure so it can read Nodes
                // and PolygonSet.
                SearchEngine = new CSearchEngine(this);
            }

            #region Method

            /// <summary>
            /// 全部重置
            /// </summary>
            public void RemoveAll()
            {
                SearchEngine.RemoveAll();

                Nodes.Clear();
                Header.Clear();
                InsertNodeCmds.Clear();

                PolygonSet.RemoveAll();
            }

            /// <summary>
            /// 初始化
            /// </summary>
            public void Init(GeoPolygonSet polygonSet, bool invserse)
            {
                // Loading resets everything, builds one closed ring per polygon, then sizes the
                // grid. No cells are filled until MakeForLine or MakeForNode runs.
                RemoveAll();

                PolygonSet.CopyFrom(polygonSet);

                //Bounds
                for (int i = 0; i < polygonSet.Bounds.Count; i++)
                {
                    GeoPolygon gon = polygonSet.Bounds[i];
                    List<CNode> buffer = new List<CNode>();
                    // Holes are read in the opposite order to bounds, and invserse flips both.
                    if (invserse)
                    {
                        for (int j = gon.Count - 1; j >= 0; j--)
                            buffer.Add(new CNode(gon[j]));
                    }
                    else
                    {
                        for (int j = 0; j < gon.Count; j++)
                            buffer.Add(new CNode(gon[j]));
                    }
                    for (int j = 0; j < buffer.Count; j++)
                    {
                        // prev and next wrap around; in a 4-node ring, node 0's prev is 3 and node
                        // 3's next is 0.
                        int prev = ((j == 0) ? buffer.Count - 1 : j - 1);
                        int next = ((j + 1) % buffer.Count);
                        buffer[j].pPrev = buffer[prev];
                        buffer[j].pNext = buffer[next];
                        Nodes.Add(buffer[j]);
                        if (j == 0)
                            Header.Add(buffer[j]);
                    }
                }
                //Holes
                for (int i = 0; i < polygonSet.Holes.Count; i++)
                {
                    GeoPolygon gon = polygonSet.Holes[i];
                    List<CNode> buffer = new List<CNode>();
                    if (invserse)
                    {
                        for (int j = 0; j < gon.Count; j++)
                            buffer.Add(new CNode(gon[j]));
                    }
                    else
                    {
                        for (int j = gon.Count - 1; j >= 0; j--)
                            buffer.Add(new CNode(gon[j]));
                    }
                    for (int j = 0; j < buffer.Count; j++)
                    {
                        int prev = ((j == 0) ? buffer.Count - 1 : j - 1);
                        int next = ((j + 1) % buffer.Count);
                        buffer[j].pPrev = buffer[prev];
                        buffer[j].pNext = buffer[next];
                        Nodes.Add(buffer[j]);
                        if (j == 0)
                            Header.Add(buffer[j]);
                    }
                }

                SearchEngine.Init();
            }

            public void MakeForLine()
            {
                SearchEngine.MakeForLine();
            }

            public void MakeForNode()
            {
                SearchEngine.MakeForNode();
            }

            /// <summary>
            /// Rebuilds PolygonSet from the current rings, walking from each header until it
            /// returns to that header. Clockwise rings become bounds and the others holes.
            /// </summary>
            public void MakePolygon()
            {
                PolygonSet.RemoveAll();
                for (int i = 0; i < Header.Count; i++)
                {
                    List<GeoPoint> pl = new List<GeoPoint>();
                    pl.Add(Header[i].p);
                    CNode node = Header[i].GetNext();
                    while (node != Header[i])
                    {
                        pl.Add(node.p);
                        node = node.GetNext();
                    }
                    if (Utility.IsClockwise(pl))
                        PolygonSet.Bounds.Add(new GeoPolygon(pl));
                    else
                        PolygonSet.Holes.Add(new GeoPolygon(pl));
                }
            }

            /// <summary>
            /// 移除長度為零的 Node
            /// </summary>
            public void RemoveNoLengthNode()
            {
                // Indexes of nodes whose edge has zero length are gathered from the end backward,
                // so removing them in list order takes higher indexes first and the rest stay
                // valid.
                List<int> ps = new List<int>();
                for (int i = Nodes.Count - 1; i >= 0; i--)
                {
                    if (Nodes[i].GetLine().Length == 0)
                        ps.Add(i);
                }
                if (ps.Count > 0)
                {
                    for (int i = 0; i < ps.Count; i++)
                        Nodes.RemoveAt(ps[i]);
                }
            }

            /// <summary>
            /// 刪除不操作的線段
            /// </summary>
            public void RemoveNouseSegment(COMBINE_OP op, bool isSrc, CPolygonSetStruct anotherPolygonSetStruct, double delta)
            {
                // Marks as visited every node whose edge the operation does not keep; the nodes
                // stay in their rings.
                for (int i = 0; i < Nodes.Count; i++)
                {
                    if (NodeCanUse(Nodes[i], op, isSrc, anotherPolygonSetStruct, delta) == false)
                        Nodes[i].get = true;
                }
            }

            /// <summary>
            /// Edge search in a box. With an op other than NONE, edges the op does not keep are
            /// filtered out; Combine calls it without an op.
            /// </summary>
            public int GetLine(GeoBoundary viewport, List<CNode> buffer, COMBINE_OP op = COMBINE_OP.NONE,
                bool isSrc = true, CPolygonSetStruct anotherPolygonSetStruct = null, double delta = 0)
            {
                SearchEngine.GetLine(viewport, buffer);
                if (buffer.Count > 0 && op != COMBINE_OP.NONE)
                {
                    for (int i = buffer.Count - 1; i >= 0; i--)
                    {
                        if (NodeCanUse(buffer[i], op, isSrc, anotherPolygonSetStruct, delta) == false)
                            buffer.RemoveAt(i);
                    }
                }
                return buffer.Count;
            }

            /// <summary>
            /// Builds a square of half-width delta around p and passes delta on as the tolerance
            /// for the kept-edge checks.
            /// </summary>
            public int GetLine(GeoPoint p, double delta, List<CNode> buffer, COMBINE_OP op = COMBINE_OP.NONE,
                bool isSrc = true, CPolygonSetStruct anotherPolygonSetStruct = null)
            {
                GeoBoundary viewport = new GeoBoundary(p.x - delta, p.y - delta, p.x + delta, p.y + delta);
                return GetLine(viewport, buffer, op, isSrc, anotherPolygonSetStruct, delta);
            }

            /// <summary>
            /// Vertex search. With an op other than NONE it also drops nodes already visited or not
            /// kept, which is how tracing finds only usable continuations.
            /// </summary>
            public int GetNode(GeoPoint p, double delta, List<CNode> buffer, COMBINE_OP op = COMBINE_OP.NONE,
                bool isSrc = true, CPolygonSetStruct anotherPolygonSetStruct = null)
            {
                SearchEngine.GetNode(p, delta, buffer);
                if (buffer.Count > 0 && op != COMBINE_OP.NONE)
                {
                    for (int i = buffer.Count - 1; i >= 0; i--)
                    {
                        if (buffer[i].get || NodeCanUse(buffer[i], op, isSrc, anotherPolygonSetStruct, delta) == false)
                            buffer.RemoveAt(i);
                    }
                }
                return buffer.Count;
            }

            /// <summary>
            /// 搜尋最接近的點 (搜尋內容不包含自己的 PolygonSetStruct, 但只要有一個點, status != OUTSIDE, 就可以傳回 CNode)
            /// </summary>
            public CNode GetNearPoint(GeoPoint p, double delta, GeoPoint nearPoint)
            {
                // Finds the nearest node whose point is truly within delta, among those in the
                // square search window. Its point is copied into nearPoint, and an exact hit stops
                // the scan early. Returns null, leaving nearPoint unchanged, when no node is
                // within delta.
                p = new GeoPoint(p);
                CNode retNode = null;
                List<CNode> used = new List<CNode>();
                SearchEngine.GetNode(p, delta, used);
                if (used.Count > 0)
                {
                    double d, temp = -1;
                    for (int i = 0; i < used.Count; i++)
                    {
                        d = used[i].p.Distance(p);
                        if (d <= delta)
                        {
                            if (retNode == null || d < temp)
                            {
                                nearPoint.CopyFrom(used[i].p);

                                temp = d;
                                retNode = used[i];

                                if (temp == 0)
                                    break;
                            }
                        }
                    }
                }
                return retNode;
            }

            /// <summary>
            /// 在兩個 GeoPoint 中間, 插入一個 GeoPoint
            /// </summary>
            public void InsertNode(CNode pNode, GeoPoint p, STATUS status = STATUS.UNKNOW, double delta = 0)
            {
                // Queues p on the edge that starts at pNode; the ring does not change until
                // DoInsert.
                CInsertNodeCmd insertNodeCmd = null;
                if (InsertNodeCmds.TryGetValue(pNode, out insertNodeCmd) == false)
                {
                    insertNodeCmd = new CInsertNodeCmd(pNode);
                    InsertNodeCmds.Add(pNode, insertNodeCmd);
                }
                insertNodeCmd.InsertPoint(p, status, delta);
            }

            public void DoInsert()
            {
                // The pending commands are taken and the map cleared first, so any insert made
                // afterwards starts a fresh queue.
                List<CInsertNodeCmd> insertNodeCmds = InsertNodeCmds.Values.ToList();
                InsertNodeCmds.Clear();
                if (insertNodeCmds.Count > 0)
                {
                    for (int cmdIdx = 0; cmdIdx < insertNodeCmds.Count; cmdIdx++)
                    {
                        //排序
                        GeoPoint p = insertNodeCmds[cmdIdx].pNode.p;
                        // Queued points are sorted by distance from the edge's start, so they are
                        // linked in order along the edge. Example: on edge (0,0)->(10,0), queued
                        // (7,0) then (3,0) have distances 7 and 3, so they are swapped. The result
                        // is (0,0)->(3,0)->(7,0)->(10,0).
                        List<double> ds = new List<double>();

                        for (int pIdx = 0; pIdx < insertNodeCmds[cmdIdx].Points.Count; pIdx++)
                            ds.Add(p.Distance(insertNodeCmds[cmdIdx].Points[pIdx]));

                        if (ds.Count > 1)
                        {
                            for (int i = 0; i < ds.Count - 1; i++)
                            {
                                for (int j = i + 1; j < ds.Count; j++)
                                {
                                    if (ds[i] > ds[j])
                                    {
                                        GeoPoint temp = insertNodeCmds[cmdIdx].Points[i];
                                        insertNodeCmds[cmdIdx].Points[i] = insertNodeCmds[cmdIdx].Points[j];
                                        insertNodeCmds[cmdIdx].Points[j] = temp;
                                        STATUS t = insertNodeCmds[cmdIdx].statuss[i];
                                        insertNodeCmds[cmdIdx].statuss[i] = insertNodeCmds[cmdIdx].statuss[j];
                                        insertNodeCmds[cmdIdx].statuss[j] = t;
                                        double d = ds[i];
                                        ds[i] = ds[j];
                                        ds[j] = d;
                                    }
                                }
                            }
                        }

                        // The chain is the start node, then the sorted new nodes, then the
                        // original next node. Only the start's pNext and the end's pPrev change,
                        // and only the new nodes are appended to Nodes.
                        List<CNode> newNodes = new List<CNode>();
                        newNodes.Add(insertNodeCmds[cmdIdx].pNode);
                        for (int pIdx = 0; pIdx < insertNodeCmds[cmdIdx].Points.Count; pIdx++)
                            newNodes.Add(new CNode(insertNodeCmds[cmdIdx].Points[pIdx], insertNodeCmds[cmdIdx].statuss[pIdx]));
                        newNodes.Add(insertNodeCmds[cmdIdx].pNode.GetNext());

                        for (int i = 0; i < newNodes.Count; i++)
                        {
                            if (i == 0)
                            {
                                newNodes[i].pNext = newNodes[i + 1];
                            }
                            else if (i == newNodes.Count - 1)
                            {
                                newNodes[i].pPrev = newNodes[i - 1];
                            }
                            else
                            {
                                newNodes[i].pPrev = newNodes[i - 1];
                                newNodes[i].pNext = newNodes[i + 1];
                                Nodes.Add(newNodes[i]);
                            }
                        }
                    }
                    insertNodeCmds.Clear();
                }
            }

            /// <summary>
            /// Returns the first node in Nodes order that is unvisited and kept by the op, or null.
            /// </summary>
            public CNode FindNode(COMBINE_OP op, bool isSrc, CPolygonSetStruct anotherPolygonSetStruct, double delta)
            {
                CNode node = null;
                for (int i = 0; i < Nodes.Count; i++)
                {
                    if (Nodes[i].get == false)
                    {
                        if (NodeCanUse(Nodes[i], op, isSrc, anotherPolygonSetStruct, delta))
                        {
                            node = Nodes[i];
                            break;
                        }
                    }
                }
                return node;
            }

            /// <summary>
            /// Decides whether the edge from node to its next node belongs to the result for op;
            /// NONE keeps nothing. An edge with an end clearly on the wanted side of the other set
            /// is kept. When both ends are INTERSECTION, IsFit checks whether the edge is shared
            /// with the other set. For a shared edge, one side keeps it only when the directions
            /// match and the other side never keeps it; without a shared edge, the midpoint
            /// decides.
            /// </summary>
            protected bool NodeCanUse(CNode node, COMBINE_OP op, bool isSrc, CPolygonSetStruct anotherPolygonSetStruct, double delta)
            {
                bool bRet = false;
                switch (op)
                {
                    // AND keeps edges inside the other set. Here lhp (isSrc) is the side that may
                    // keep a shared edge.
                    case COMBINE_OP.AND:
                        if (node.Status == STATUS.INSIDE || node.GetNext().Status == STATUS.INSIDE)
                            bRet = true;
                        else if (node.Status == STATUS.INTERSECTION && node.GetNext().Status == STATUS.INTERSECTION)
                        {
                            if (isSrc)
                            {
                                bool b;
                                // A shared edge in the same direction is kept; a shared edge
                                // running the opposite way is not.
                                if (anotherPolygonSetStruct.IsFit(node.p, node.GetNext().p, STATUS.INTERSECTION, STATUS.INTERSECTION, delta, out b))
                                {
                                    if (b)
                                        bRet = true;
                                }
                                else
                                {
                                    STATUS s = anotherPolygonSetStruct.GetStatus(node.GetLine().Center);
                                    if (s == STATUS.INSIDE)
                                        bRet = true;
                                }
                            }
                            else
                            {
                                bool b;
                                // The non-src side keeps only edges that are not shared and whose
                                // midpoint is inside the other set.
                                if (anotherPolygonSetStruct.IsFit(node.p, node.GetNext().p, STATUS.INTERSECTION, STATUS.INTERSECTION, delta, out b) == false)
                                {
                                    STATUS s = anotherPolygonSetStruct.GetStatus(node.GetLine().Center);
                                    if (s == STATUS.INSIDE)
                                        bRet = true;
                                }
                            }
                        }
                        break;
                    // OR keeps edges outside the other set, with the same shared-edge rule as AND.
                    case COMBINE_OP.OR:
                        if (node.Status == STATUS.OUTSIDE || node.GetNext().Status == STATUS.OUTSIDE)
                            bRet = true;
                        else if (node.Status == STATUS.INTERSECTION && node.GetNext().Status == STATUS.INTERSECTION)
                        {
                            if (isSrc)
                            {
                                bool b;
                                if (anotherPolygonSetStruct.IsFit(node.p, node.GetNext().p, STATUS.INTERSECTION, STATUS.INTERSECTION, delta, out b))
                                {
                                    if (b)
                                        bRet = true;
                                }
                                else
                                {
                                    STATUS s = anotherPolygonSetStruct.GetStatus(node.GetLine().Center);
                                    if (s == STATUS.OUTSIDE)
                                        bRet = true;
                                }
                            }
                            else
                            {
                                bool b;
                                if (anotherPolygonSetStruct.IsFit(node.p, node.GetNext().p, STATUS.INTERSECTION, STATUS.INTERSECTION, delta, out b) == false)
                                {
                                    STATUS s = anotherPolygonSetStruct.GetStatus(node.GetLine().Center);
                                    if (s == STATUS.OUTSIDE)
                                        bRet = true;
                                }
                            }
                        }
                        break;
                    // SUBDST keeps lhp edges outside rhp and rhp edges inside lhp. rhp was loaded
                    // reversed for this op.
                    case COMBINE_OP.SUBDST:
                        if (isSrc)
                        {
                            if (node.Status == STATUS.OUTSIDE || node.GetNext().Status == STATUS.OUTSIDE)
                                bRet = true;
                        }
                        else if (node.Status == STATUS.INSIDE || node.GetNext().Status == STATUS.INSIDE)
                            bRet = true;

                        if (node.Status == STATUS.INTERSECTION && node.GetNext().Status == STATUS.INTERSECTION)
                        {
                            if (isSrc)
                            {
                                bool b;
                                if (anotherPolygonSetStruct.IsFit(node.p, node.GetNext().p, STATUS.INTERSECTION, STATUS.INTERSECTION, delta, out b))
                                {
                                    if (b)
                                        bRet = true;
                                }
                                else
                                {
                                    STATUS s = anotherPolygonSetStruct.GetStatus(node.GetLine().Center);
                                    if (s == STATUS.OUTSIDE)
                                        bRet = true;
                                }
                            }
                            else
                            {
                                bool b;
                                if (anotherPolygonSetStruct.IsFit(node.p, node.GetNext().p, STATUS.INTERSECTION, STATUS.INTERSECTION, delta, out b) == false)
                                {
                                    STATUS s = anotherPolygonSetStruct.GetStatus(node.GetLine().Center);
                                    if (s == STATUS.INSIDE)
                                        bRet = true;
                                }
                            }
                        }
                        break;
                    // SUBSRC mirrors SUBDST: it keeps lhp edges inside rhp and rhp edges outside
                    // lhp. Here the non-src side is the one that may keep a same-direction shared
                    // edge.
                    case COMBINE_OP.SUBSRC:
                        if (isSrc)
                        {
                            if (node.Status == STATUS.INSIDE || node.GetNext().Status == STATUS.INSIDE)
                                bRet = true;
                        }
                        else if (node.Status == STATUS.OUTSIDE || node.GetNext().Status == STATUS.OUTSIDE)
                            bRet = true;

                        if (node.Status == STATUS.INTERSECTION && node.GetNext().Status == STATUS.INTERSECTION)
                        {
                            if (isSrc)
                            {
                                bool b;
                                if (anotherPolygonSetStruct.IsFit(node.p, node.GetNext().p, STATUS.INTERSECTION, STATUS.INTERSECTION, delta, out b) == false)
                                {
                                    STATUS s = anotherPolygonSetStruct.GetStatus(node.GetLine().Center);
                                    if (s == STATUS.INSIDE)
                                        bRet = true;
                                }
                            }
                            else 
                            {
                                bool b;
                                if (anotherPolygonSetStruct.IsFit(node.p, node.GetNext().p, STATUS.INTERSECTION, STATUS.INTERSECTION, delta, out b))
                                {
                                    if (b)
                                        bRet = true;
                                }
                                else
                                {
                                    STATUS s = anotherPolygonSetStruct.GetStatus(node.GetLine().Center);
                                    if (s == STATUS.OUTSIDE)
                                        bRet = true;
                                }
                            }
                        }
                        break;
                }
                return bRet;
            }

            /// <summary>
            /// True when a node within delta of from, with status fromStatus, is followed by a node
            /// within delta of to, with status toStatus; that is, this set has the edge from -&gt;
            /// to.
            /// </summary>
            public bool IsExist(GeoPoint from, GeoPoint to, STATUS fromStatus, STATUS toStatus, double delta)
            {
                bool bRet = false;
                List<CNode> buffer = new List<CNode>();
                if (SearchEngine.GetNode(from, delta, buffer) > 0)
                {
                    for (int i = 0; i < buffer.Count; i++)
                    {
                        CNode node1 = buffer[i];
                        CNode node2 = buffer[i].GetNext();
                        if (node1.p.Distance(from) <= delta && node1.Status == fromStatus && node2.p.Distance(to) <= delta && node2.Status == toStatus)
                        {
                            bRet = true;
                            break;
                        }
                    }
                }
                return bRet;
            }

            /// <summary>
            /// Looks for the edge in both directions. sameDirection tells which one matched, and is
            /// false when neither did.
            /// </summary>
            public bool IsFit(GeoPoint from, GeoPoint to, STATUS fromStatus, STATUS toStatus, double delta, out bool sameDirection)
            {
                if (IsExist(from, to, fromStatus, toStatus, delta))
                {
                    sameDirection = true;
                    return true;
                }
                else if (IsExist(to, from, toStatus, fromStatus, delta))
                {
                    sameDirection = false;
                    return true;
                }
                sameDirection = false;
                return false;
            }

            /// <summary>
            /// Runs a point-in-set test on PolygonSet. When the test's ref flag comes back true the
            /// point is reported as INTERSECTION; otherwise it is INSIDE or OUTSIDE.
            /// </summary>
            public STATUS GetStatus(GeoPoint p)
            {
                bool b = false;
                if (PolygonSet.PtInPolygonSet(p, ref b))
                {
                    if (b)
                        return STATUS.INTERSECTION;
                    return STATUS.INSIDE;
                }
                return STATUS.OUTSIDE;
            }

            public int GetHeaderSize()
            {
                return Header.Count;
            }

            public CNode GetHeader(int index)
            {
                return Header[index];
            }

            /// <summary>
            /// Counts the nodes not yet visited or excluded.
            /// </summary>
            public int GetUnGetNodeCount()
            {
                int u = 0;
                for (int i = 0; i < Nodes.Count; i++)
                {
                    if (Nodes[i].get == false) u++;
                }
                return u;
            }

            #endregion Method

            #region Properties
            /// <summary>
            /// Count and the indexer address Nodes in list order, which for inserted nodes is not
            /// ring order.
            /// </summary>
            public int Count
            {
                get { return Nodes.Count; }
            }

            public CNode this[int index]
            {
                get { return Nodes[index]; }
                set { Nodes[index] = value; }
            }
            #endregion Properties

            /// <summary>
            /// Writes each node's edge, only unvisited ones when dependByGet is set, and each
            /// node's point labeled with its status, through CScrFile. Nothing is written if Create
            /// fails.
            /// </summary>
            public void ExportScr(string fileName, bool dependByGet=false)
            {
                CScrFile scr = new CScrFile();
                if (scr.Create(fileName))
                {
                    for (int i = 0; i < Nodes.Count; i++)
                    {
                        if (dependByGet == false || Nodes[i].get == false)
                            scr.Export(Nodes[i].GetLine());
                        string status = "?";
                        switch (Nodes[i].Status)
                        {
                            case STATUS.UNKNOW:
                                status = "UNKNOW";
                                break;
                            case STATUS.INSIDE:
                                status = "INSIDE";
                                break;
                            case STATUS.OUTSIDE:
                                status = "OUTSIDE";
                                break;
                            case STATUS.INTERSECTION:
                                status = "INTERSECTION";
                                break;
                            default:
                                break;
                        }
                        scr.Export(Nodes[i].p, status, 0.05);
                    }
                    scr.Close();
                }
            }

            /// <summary>
            /// Walks every ring once, from its header back to it, and produces no output.
            /// </summary>
            public void Dump()
            {
                for (int i = 0; i < Header.Count; i++)
                {
                    CNode pHeader = Header[i];
                    CNode node = pHeader;
                    CNode nextNode;
                    do
                    {
                        nextNode = node.GetNext();
                        node = nextNode;
                    } while (nextNode != pHeader);
                }
            }
        }

        /// <summary>
        /// A node's side relative to the other set: UNKNOW before classification, INTERSECTION on
        /// that set's boundary, and INSIDE or OUTSIDE otherwise.
        /// </summary>
        protected enum STATUS
        {
            UNKNOW,
            INSIDE,
            INTERSECTION,
            OUTSIDE,
        }
    }
}
