/*
 * Combines polygon sets with Boolean operations and builds buffer polygons around points, lines,
 * polylines and polygons, working on CGridSearch grids of directed line entities. Combin splits
 * each grid's lines where they cross or overlap lines of the other grid, classifies each piece's
 * ends against the other shape, and keeps the pieces the operation selects. MakePolygonSet then
 * walks the kept lines into closed rings and sorts them into bounds and holes by orientation.
 * Buffers merge one outline strip per edge through the OR path of Combin, with a tolerance held in
 * Utility.ThreadErrorRange while they run.
 */
namespace WelvaLin.Geometry
{
    using WelvaLin.Geometry;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Every method is static and the class has no fields. State passes only through the grids,
    /// lists and polygon sets handed in, several of which are changed in place, plus the
    /// Utility.ThreadErrorRange value that the buffer methods set and clear.
    /// </summary>
    internal class CGeoCombineEngine
    {
        /// <summary>
        /// Follows directed lines from the grid's first entity, each next line starting where the
        /// last one ended, until the chain returns to its first point, writing the visited points
        /// to points. Returns CONNECT_OK for a closed chain, or for an empty grid, which leaves
        /// points empty. Returns CONNECT_NO_BRANCH when no continuing line is found. With
        /// needRemove each used line is taken out of the grid, so repeated calls pull out
        /// successive rings.
        /// </summary>
        protected static CONNECT_RESULT MakeConnectedChain(CGridSearch gridSearch, List<GeoPoint> points, bool needRemove = false)
        {
            points.Clear();
            CONNECT_RESULT connectResult = CONNECT_RESULT.CONNECT_OK;
            if (gridSearch.GetSize() == 0)
            {
                return connectResult;
            }
            // The starting line is removed from the grid when needRemove is set, and its From and
            // To become the first two points of the chain.
            gridSearch.GetFirstEntity(out CLineEntity lineEntity, out int firstId, needRemove);
            points.Add(new GeoPoint(lineEntity.Line.From));
            points.Add(new GeoPoint(lineEntity.Line.To));
            List<CLineEntity> lineEntities = new List<CLineEntity>();
            List<int> lineIds = new List<int>();
            // A first line whose two ends coincide closes the chain at once, so the method returns
            // CONNECT_OK with two equal points. MakePolygonSet drops such a result through its
            // three-point minimum.
            while (connectResult == CONNECT_RESULT.CONNECT_OK && points[0] != points[points.Count - 1])
            {
                // SearchLine refills lineEntities and lineIds with the lines found at the chain's
                // current end. A count of zero or less means that end touches nothing.
                if (gridSearch.SearchLine(points[points.Count - 1], lineEntities, lineIds) <= 0)
                {
                    connectResult = CONNECT_RESULT.CONNECT_NO_BRANCH;
                    break;
                }
                List<int> nextIndices = new List<int>();
                for (int i = 0; i < lineEntities.Count; i++)
                {
                    // A candidate equal to the segment just added is skipped. Only a line whose
                    // From is the current end is accepted, so lines are followed in their stored
                    // direction and a reversed line at the same point is never taken. The first
                    // match ends the scan.
                    if (lineEntities[i].Line.From != points[points.Count - 2] || lineEntities[i].Line.To != points[points.Count - 1])
                    {
                        if (lineEntities[i].Line.From == points[points.Count - 1])
                        {
                            nextIndices.Add(i);
                            break;
                        }
                    }
                }
                // Leaving the loop with connectResult still CONNECT_OK lets the check after the
                // loop turn the open chain into CONNECT_NO_BRANCH.
                if (nextIndices.Count == 0)
                {
                    break;
                }
                points.Add(new GeoPoint(lineEntities[nextIndices[0]].Line.To));
                if (needRemove)
                {
                    gridSearch.Remove(lineIds[nextIndices[0]]);
                }
                if (nextIndices.Count > 1)
                {
                    connectResult = CONNECT_RESULT.CONNECT_MANY_BRANCH;
                }
            }
            // Example: lines (0,0)-(1,0), (1,0)-(1,1) and (1,1)-(0,0) give the points (0,0),
            // (1,0), (1,1), (0,0) and CONNECT_OK. Without the third line, no line continues from
            // (1,1) and the result is CONNECT_NO_BRANCH.
            if (connectResult == CONNECT_RESULT.CONNECT_OK && points[0] != points[points.Count - 1])
            {
                connectResult = CONNECT_RESULT.CONNECT_NO_BRANCH;
            }
            return connectResult;
        }

        /// <summary>
        /// Classifies p against the shape held in gridSearch. NODE_IN sets both inside and inBound,
        /// NODE_INSIDE sets only inside, and NODE_OUTSIDE sets neither. The method returns false
        /// only for NODE_UNKNOWN.
        /// </summary>
        protected static bool IsInside(GeoPoint p, CGridSearch gridSearch, out bool inside, out bool inBound)
        {
            NODE_STATUS pointStatus = gridSearch.CheckPointStatus(p, false);
            bool result = false;
            inside = false;
            inBound = false;
            switch (pointStatus)
            {
                case NODE_STATUS.NODE_IN:
                    inside = true;
                    inBound = true;
                    result = true;
                    break;
                case NODE_STATUS.NODE_INSIDE:
                    inside = true;
                    inBound = false;
                    result = true;
                    break;
                case NODE_STATUS.NODE_OUTSIDE:
                    inside = false;
                    inBound = false;
                    result = true;
                    break;
                case NODE_STATUS.NODE_UNKNOWN:
                    break;
                // Any other status, such as NODE_INTERSECTION, reports success with both flags
                // false, so callers treat such a point as outside.
                default:
                    result = true;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Fills in the status of each end of lineEntity that is still NODE_UNKNOWN by testing that
        /// end against gridSearch, mapping the IsInside flags back to NODE_IN, NODE_INSIDE or
        /// NODE_OUTSIDE. Ends already marked, such as the intersection and overlap marks set by
        /// Combin, are left alone. Both ends are tried even if the first one fails. The result is
        /// false when either test gave NODE_UNKNOWN.
        /// </summary>
        protected static bool AdjustLineEntity(CLineEntity lineEntity, CGridSearch gridSearch)
        {
            bool result = true;
            if (lineEntity.FromStatus == NODE_STATUS.NODE_UNKNOWN)
            {
                if (IsInside(lineEntity.Line.From, gridSearch, out bool inside, out bool inBound))
                {
                    lineEntity.FromStatus = ((!inside) ? NODE_STATUS.NODE_OUTSIDE : ((!inBound) ? NODE_STATUS.NODE_INSIDE : NODE_STATUS.NODE_IN));
                }
                else
                {
                    result = false;
                }
            }
            if (lineEntity.ToStatus == NODE_STATUS.NODE_UNKNOWN)
            {
                if (IsInside(lineEntity.Line.To, gridSearch, out bool inside, out bool inBound))
                {
                    lineEntity.ToStatus = ((!inside) ? NODE_STATUS.NODE_OUTSIDE : ((!inBound) ? NODE_STATUS.NODE_INSIDE : NODE_STATUS.NODE_IN));
                }
                else
                {
                    result = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Decides whether a piece from the first shape belongs in the result and, if so, stores a
        /// copy of it in bag. A piece with an end strictly inside the other shape is kept for AND
        /// and SUBSRC, and one with an end outside is kept for OR and SUBDST. A piece with both
        /// ends on the other shape's boundary is kept for every type. Returns false when a piece
        /// cannot be decided, which makes Combin abandon the whole operation.
        /// </summary>
        protected static bool CheckAndStoreLine1(CLineEntity lineEntity, CGridSearch gridSearch, GEO_CB_TYPE cbType, CGridSearch bag)
        {
            bool result = true;
            NODE_STATUS centerStatus = NODE_STATUS.NODE_UNKNOWN;
            // Only pieces whose ends do not settle the question get a midpoint test: those with
            // both ends at intersections, or with one end on the boundary and the other at an
            // intersection. If the midpoint test gives NODE_UNKNOWN, the body is skipped and
            // centerStatus stays NODE_UNKNOWN, which the switch below treats as a failure.
            if ((lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION && IsInside(lineEntity.Line.Center, gridSearch, out bool inside, out bool inBound)) || ((lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN) && (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION || lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION) && IsInside(lineEntity.Line.Center, gridSearch, out inside, out inBound)))
            {
                // A midpoint on the other shape's boundary makes both ends NODE_IN, so the switch
                // handles the piece like one whose ends both lie on that boundary.
                if (inside && inBound)
                {
                    lineEntity.FromStatus = NODE_STATUS.NODE_IN;
                    lineEntity.ToStatus = NODE_STATUS.NODE_IN;
                    centerStatus = NODE_STATUS.NODE_IN;
                }
                else if (inside)
                {
                    centerStatus = NODE_STATUS.NODE_INSIDE;
                }
                else
                {
                    centerStatus = NODE_STATUS.NODE_OUTSIDE;
                }
            }
            // Within each case the checks run in order and the first one that matches decides. A
            // piece that matches none, for example one with both ends outside under AND, is
            // dropped and the result stays true.
            switch (cbType)
            {
                case GEO_CB_TYPE.AND:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_INSIDE)
                    {
                        bag.Add(new CLineEntity(lineEntity));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN && lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        bag.Add(new CLineEntity(lineEntity));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (centerStatus == NODE_STATUS.NODE_INSIDE)
                        {
                            bag.Add(new CLineEntity(lineEntity));
                        }
                        else if (centerStatus == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    // Reached, for example, by a piece with one end on the boundary and the other
                    // outside, or by a boundary-to-intersection piece whose midpoint is not on the
                    // boundary. Either one makes the whole operation fail.
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        result = false;
                        break;
                    }
                    break;
                // OR keeps the first shape's pieces that lie outside the second shape, mirroring
                // the AND tests above.
                case GEO_CB_TYPE.OR:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_OUTSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_OUTSIDE)
                    {
                        bag.Add(new CLineEntity(lineEntity));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN && lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        bag.Add(new CLineEntity(lineEntity));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (centerStatus == NODE_STATUS.NODE_OUTSIDE)
                        {
                            bag.Add(new CLineEntity(lineEntity));
                        }
                        else if (centerStatus == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        result = false;
                        break;
                    }
                    break;
                // SUBDST applies the same tests as OR to the first shape's pieces.
                case GEO_CB_TYPE.SUBDST:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_OUTSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_OUTSIDE)
                    {
                        bag.Add(new CLineEntity(lineEntity));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN && lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        bag.Add(new CLineEntity(lineEntity));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (centerStatus == NODE_STATUS.NODE_OUTSIDE)
                        {
                            bag.Add(new CLineEntity(lineEntity));
                        }
                        else if (centerStatus == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        result = false;
                        break;
                    }
                    break;
                // SUBSRC applies the same tests as AND. Combin reverses the direction of the
                // pieces kept here when it appends them to the result.
                case GEO_CB_TYPE.SUBSRC:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_INSIDE)
                    {
                        bag.Add(new CLineEntity(lineEntity));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN && lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        bag.Add(new CLineEntity(lineEntity));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (centerStatus == NODE_STATUS.NODE_INSIDE)
                        {
                            bag.Add(new CLineEntity(lineEntity));
                        }
                        else if (centerStatus == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        result = false;
                        break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Decides the fate of a piece from the second shape and stores the piece itself, not a
        /// copy, in bag. Unlike CheckAndStoreLine1, a piece with one end on the boundary that
        /// matches no branch is dropped without failing. A piece with both ends on the boundary is
        /// never stored; instead a matching piece already kept from the first shape is removed from
        /// bag1. This method must therefore run only after every first-shape piece has been stored
        /// there.
        /// </summary>
        protected static bool CheckAndStoreLine2(CLineEntity lineEntity, CGridSearch gridSearch, GEO_CB_TYPE cbType, CGridSearch bag1, CGridSearch bag)
        {
            bool result = true;
            NODE_STATUS centerStatus = NODE_STATUS.NODE_UNKNOWN;
            if ((lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION && IsInside(lineEntity.Line.Center, gridSearch, out bool inside, out bool inBound)) || ((lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN) && (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION || lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION) && IsInside(lineEntity.Line.Center, gridSearch, out inside, out inBound)))
            {
                if (inside && inBound)
                {
                    lineEntity.FromStatus = NODE_STATUS.NODE_IN;
                    lineEntity.ToStatus = NODE_STATUS.NODE_IN;
                    centerStatus = NODE_STATUS.NODE_IN;
                }
                else if (inside)
                {
                    centerStatus = NODE_STATUS.NODE_INSIDE;
                }
                else
                {
                    centerStatus = NODE_STATUS.NODE_OUTSIDE;
                }
            }
            switch (cbType)
            {
                case GEO_CB_TYPE.AND:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_INSIDE)
                    {
                        bag.Add(lineEntity);
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN && lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        // Removes from bag1 the first shape's piece that runs the opposite way
                        // over the same segment. An edge the two shapes traverse in opposite
                        // directions then leaves no copy, while an edge they traverse in the same
                        // direction keeps only the first shape's copy.
                        bag1.Remove(new GeoLine(lineEntity.Line.To, lineEntity.Line.From));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (centerStatus == NODE_STATUS.NODE_INSIDE)
                        {
                            bag.Add(lineEntity);
                        }
                        else if (centerStatus == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    break;
                case GEO_CB_TYPE.OR:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_OUTSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_OUTSIDE)
                    {
                        bag.Add(lineEntity);
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN && lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        bag1.Remove(new GeoLine(lineEntity.Line.To, lineEntity.Line.From));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (centerStatus == NODE_STATUS.NODE_OUTSIDE)
                        {
                            bag.Add(lineEntity);
                        }
                        else if (centerStatus == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    break;
                // SUBDST keeps the second shape's pieces that lie inside the first shape; Combin
                // reverses them when it appends them.
                case GEO_CB_TYPE.SUBDST:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_INSIDE)
                    {
                        bag.Add(lineEntity);
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN && lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        // For the subtraction types the piece is removed from bag1 in its own
                        // direction, not reversed as it is for AND and OR.
                        bag1.Remove(lineEntity.Line);
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (centerStatus == NODE_STATUS.NODE_INSIDE)
                        {
                            bag.Add(lineEntity);
                        }
                        else if (centerStatus == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    break;
                // SUBSRC keeps the second shape's pieces that lie outside the first shape; for
                // this type it is the first shape's kept pieces that are reversed.
                case GEO_CB_TYPE.SUBSRC:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_OUTSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_OUTSIDE)
                    {
                        bag.Add(lineEntity);
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN && lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        bag1.Remove(lineEntity.Line);
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (centerStatus == NODE_STATUS.NODE_OUTSIDE)
                        {
                            bag.Add(lineEntity);
                        }
                        else if (centerStatus == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// Turns every line in gridSearch into closed rings by calling MakeConnectedChain
        /// repeatedly. Rings that Utility.IsClockwise accepts go into Bounds and the rest into
        /// Holes. With needRemove the caller's grid is emptied as rings are taken; otherwise a copy
        /// is used up and gridSearch is kept. Returns CONNECT_ERR for fewer than three lines, and
        /// otherwise the last chain result, which is reset to CONNECT_OK when the work grid ends up
        /// empty.
        /// </summary>
        protected static CONNECT_RESULT MakePolygonSet(CGridSearch gridSearch, GeoPolygonSet polygonSet, bool needRemove)
        {
            CONNECT_RESULT result = CONNECT_RESULT.CONNECT_ERR;
            polygonSet.RemoveAll();
            CGridSearch workGrid = null;
            if (needRemove)
            {
                workGrid = gridSearch;
            }
            else
            {
                workGrid = new CGridSearch();
                workGrid.CopyFrom(gridSearch);
            }
            // Three lines is the fewest that can close a ring. The cleared polygonSet is returned
            // empty in this case.
            if (workGrid.GetSize() < 3)
            {
                return result;
            }
            result = CONNECT_RESULT.CONNECT_OK;
            List<GeoPoint> ringPoints = new List<GeoPoint>();
            while (workGrid.GetSize() != 0)
            {
                // needRemove is always true here, whatever the caller asked for, because the loop
                // ends only once every line has been consumed from workGrid, which is a copy
                // when the caller asked to keep its lines.
                if ((result = MakeConnectedChain(workGrid, ringPoints, needRemove: true)) != 0)
                {
                    break;
                }
                // Rings of fewer than three points, such as the two-point result of a degenerate
                // line, are dropped. Their lines have already been taken out of workGrid.
                if (ringPoints.Count >= 3)
                {
                    if (Utility.IsClockwise(ringPoints))
                    {
                        polygonSet.Bounds.Add(new GeoPolygon(ringPoints));
                        continue;
                    }
                    polygonSet.Holes.Add(new GeoPolygon(ringPoints));
                }
            }
            if (polygonSet.Bounds.Count != 0)
            {
                for (int i = 0; i < polygonSet.Bounds.Count; i++)
                {
                    int count = polygonSet.Bounds[i].Buffer.Count;
                    // Removes points that repeat the point before them, including the closing
                    // point that MakeConnectedChain leaves equal to the first. The loop runs
                    // backwards so that removals do not shift indices still to be visited. Index
                    // (k - 1 + count) % count wraps index 0 to the last point.
                    for (int k = count - 1; k >= 0; k--)
                    {
                        if (polygonSet.Bounds[i].Buffer[k] == polygonSet.Bounds[i].Buffer[(k - 1 + count) % count])
                        {
                            // Example: for a ring A, B, C, A the only match comes at k = 0, where
                            // the leading A equals the last point. The leading A is dropped, and
                            // B, C, A remains.
                            polygonSet.Bounds[i].Buffer.RemoveAt(k);
                        }
                    }
                }
            }
            if (polygonSet.Holes.Count != 0)
            {
                for (int j = 0; j < polygonSet.Holes.Count; j++)
                {
                    int holePointCount = polygonSet.Holes[j].Buffer.Count;
                    for (int k = holePointCount - 1; k >= 0; k--)
                    {
                        if (polygonSet.Holes[j].Buffer[k] == polygonSet.Holes[j].Buffer[(k - 1 + holePointCount) % holePointCount])
                        {
                            polygonSet.Holes[j].Buffer.RemoveAt(k);
                        }
                    }
                }
            }
            // This also replaces an error from the last chain when that chain used up the
            // remaining lines.
            if (workGrid.GetSize() == 0)
            {
                result = CONNECT_RESULT.CONNECT_OK;
            }
            return result;
        }

        /// <summary>
        /// Orders points by increasing distance from basePoint, moving each status along with its
        /// point, and then merges equal neighbours. A swap happens only when an earlier entry is
        /// strictly farther away than a later one. When duplicates merge, the earlier entry is
        /// kept. It takes NODE_IN if the dropped entry had it, or NODE_INTERSECTION if the dropped
        /// entry had that and the kept one was NODE_UNKNOWN.
        /// </summary>
        protected static void SortByDistance(List<GeoPoint> points, List<NODE_STATUS> pointStatuss, GeoPoint basePoint)
        {
            if (points.Count <= 1)
            {
                return;
            }
            List<double> distances = new List<double>();
            for (int i = 0; i < points.Count; i++)
            {
                distances.Add(basePoint.Distance(points[i]));
            }
            for (int j = 0; j < points.Count - 1; j++)
            {
                for (int k = j + 1; k < points.Count; k++)
                {
                    if (!(distances[j] > distances[k]))
                    {
                        continue;
                    }
                    GeoPoint tempPoint = points[j];
                    points[j] = points[k];
                    points[k] = tempPoint;
                    NODE_STATUS tempStatus = pointStatuss[j];
                    pointStatuss[j] = pointStatuss[k];
                    pointStatuss[k] = tempStatus;
                    double tempDistance = distances[j];
                    distances[j] = distances[k];
                    distances[k] = tempDistance;
                }
            }
            // The loop runs backwards, so a run of three equal points folds into its first entry
            // one merge at a time. Example with basePoint (0,0): P (5,0) OUTSIDE, Q (2,0)
            // INTERSECTION and a second Q (2,0) IN sort to Q, Q, P. The second Q is then dropped
            // and the first Q is raised to NODE_IN, leaving Q IN and P OUTSIDE.
            for (int i = points.Count - 1; i >= 0; i--)
            {
                if (i > 0 && points[i] == points[i - 1])
                {
                    if (pointStatuss[i] == NODE_STATUS.NODE_IN)
                    {
                        pointStatuss[i - 1] = NODE_STATUS.NODE_IN;
                    }
                    else if (pointStatuss[i] == NODE_STATUS.NODE_INTERSECTION && pointStatuss[i - 1] == NODE_STATUS.NODE_UNKNOWN)
                    {
                        pointStatuss[i - 1] = NODE_STATUS.NODE_INTERSECTION;
                    }
                    points.RemoveAt(i);
                    pointStatuss.RemoveAt(i);
                    distances.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Removes rings that do not fit together. First it drops every bound whose first vertex
        /// lies in some hole. Then it drops all holes if no bound is left. Finally it drops every
        /// hole whose first vertex lies in no remaining bound. Each containment test uses only the
        /// ring's first vertex.
        /// </summary>
        protected static void NormalizePolygonSet(GeoPolygonSet polygonSet)
        {
            if (polygonSet.Holes.Count > 0 && polygonSet.Bounds.Count > 0)
            {
                bool ishit = false;
                // Bounds are visited from the end so that RemoveAt does not shift the ones still
                // to be tested. The inner loop stops at the first hole that contains the vertex.
                for (int boundIndex = polygonSet.Bounds.Count - 1; boundIndex >= 0; boundIndex--)
                {
                    for (int i = 0; i < polygonSet.Holes.Count; i++)
                    {
                        if (polygonSet.Holes[i].PtInPolygon(polygonSet.Bounds[boundIndex][0], ref ishit))
                        {
                            polygonSet.Bounds.RemoveAt(boundIndex);
                            break;
                        }
                    }
                }
            }
            if (polygonSet.Bounds.Count == 0)
            {
                polygonSet.Holes.Clear();
                return;
            }
            if (polygonSet.Holes.Count == 0)
            {
                return;
            }
            bool ishitOnBound = false;
            for (int holeIndex = polygonSet.Holes.Count - 1; holeIndex >= 0; holeIndex--)
            {
                bool inAnyBound = false;
                for (int j = 0; j < polygonSet.Bounds.Count; j++)
                {
                    if (polygonSet.Bounds[j].PtInPolygon(polygonSet.Holes[holeIndex][0], ref ishitOnBound))
                    {
                        inAnyBound = true;
                        break;
                    }
                }
                if (!inAnyBound)
                {
                    polygonSet.Holes.RemoveAt(holeIndex);
                }
            }
        }

        /// <summary>
        /// Splits the lines of both grids against each other, classifies every piece and fills bag
        /// with the pieces the operation keeps. gridSearch1 and gridSearch2 are both changed in
        /// place: lines are replaced by their split pieces, and the grids are rebuilt with the
        /// final end statuses even when the method fails. bag is emptied first and filled only on
        /// success, so a false result leaves bag empty.
        /// </summary>
        protected static bool Combin(CGridSearch gridSearch1, CGridSearch gridSearch2, GEO_CB_TYPE cbType, CGridSearch bag)
        {
            bag.RemoveAll();
            List<CLineEntity> lineEntities = new List<CLineEntity>();
            List<CLineEntity> secondLineEntities = new List<CLineEntity>();
            List<int> firstLineIds = new List<int>();
            List<int> secondLineIds = new List<int>();
            gridSearch1.GetAllLines(lineEntities, firstLineIds);
            // Only the lines present in gridSearch1 at the start are visited, so pieces added to
            // gridSearch1 below are not revisited. Pieces added to gridSearch2 are found by later
            // iterations, because gridSearch2 is searched afresh each time.
            for (int i = 0; i < lineEntities.Count; i++)
            {
                GeoBoundary boundary = lineEntities[i].Line.Boundary;
                // A horizontal or vertical line has a flat bounding box. Moving one side out by
                // 0.001 gives the search box a nonzero extent. The same guard is applied before
                // each buffer grid is set up.
                if (boundary.west == boundary.east)
                {
                    boundary.west -= 0.001;
                }
                if (boundary.south == boundary.north)
                {
                    boundary.south -= 0.001;
                }
                // The secondLineIds returned here are used below to remove the exact line from
                // gridSearch2 before its split pieces are added.
                gridSearch2.SearchLine(boundary, secondLineEntities, secondLineIds);
                if (secondLineEntities.Count == 0)
                {
                    continue;
                }
                // splitPoints and splitStatuses collect the points where the current line must be split, and
                // their statuses. endStatusChanged records that only its end statuses changed.
                List<GeoPoint> splitPoints = new List<GeoPoint>();
                List<NODE_STATUS> splitStatuses = new List<NODE_STATUS>();
                bool endStatusChanged = false;
                GeoPoint p = new GeoPoint();
                for (int j = 0; j < secondLineEntities.Count; j++)
                {
                    // Only SKEW_CROSS and COLLINEAR results act; any other relation leaves both
                    // lines as they are. p receives the crossing point.
                    switch (lineEntities[i].Line.Intersect(secondLineEntities[j].Line, p, false))
                    {
                        case GEO_STATUS.SKEW_CROSS:
                            // p is an end of one of the lines here. A line is split only where p
                            // is interior to it. An end that p touches is marked NODE_INTERSECTION
                            // unless it is already NODE_IN.
                            if (p == lineEntities[i].Line.From || p == lineEntities[i].Line.To || p == secondLineEntities[j].Line.From || p == secondLineEntities[j].Line.To)
                            {
                                // p is an end of the first line but interior to the second. The
                                // second line is split at p into two pieces that meet with
                                // NODE_INTERSECTION ends. Only the first line's end status
                                // changes, since the first line needs no split.
                                if ((p == lineEntities[i].Line.From || p == lineEntities[i].Line.To) && p != secondLineEntities[j].Line.From && p != secondLineEntities[j].Line.To)
                                {
                                    CLineEntity touchHead = new CLineEntity();
                                    CLineEntity touchTail = new CLineEntity();
                                    touchHead.Line.From.CopyFrom(secondLineEntities[j].Line.From);
                                    touchHead.Line.To.CopyFrom(p);
                                    touchHead.FromStatus = secondLineEntities[j].FromStatus;
                                    touchHead.ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                    touchTail.Line.From.CopyFrom(p);
                                    touchTail.Line.To.CopyFrom(secondLineEntities[j].Line.To);
                                    touchTail.FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                    touchTail.ToStatus = secondLineEntities[j].ToStatus;
                                    gridSearch2.Remove(secondLineIds[j]);
                                    gridSearch2.Add(touchHead);
                                    gridSearch2.Add(touchTail);
                                    if (p == lineEntities[i].Line.From)
                                    {
                                        if (lineEntities[i].FromStatus != NODE_STATUS.NODE_IN)
                                        {
                                            lineEntities[i].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                            endStatusChanged = true;
                                        }
                                    }
                                    else if (lineEntities[i].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        endStatusChanged = true;
                                    }
                                    continue;
                                }
                                // The crossing hits the interior of the first line at an end of
                                // the second line. The second line is re-added with its updated
                                // status, and its new id is kept in secondLineIds so that a later match in
                                // this loop removes the right entry.
                                if ((p == secondLineEntities[j].Line.From || p == secondLineEntities[j].Line.To) && p != lineEntities[i].Line.From && p != lineEntities[i].Line.To)
                                {
                                    if (p == secondLineEntities[j].Line.From)
                                    {
                                        if (secondLineEntities[j].FromStatus != NODE_STATUS.NODE_IN)
                                        {
                                            secondLineEntities[j].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                            gridSearch2.Remove(secondLineIds[j]);
                                            secondLineIds[j] = gridSearch2.Add(secondLineEntities[j]);
                                        }
                                    }
                                    else if (secondLineEntities[j].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        secondLineEntities[j].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(secondLineIds[j]);
                                        secondLineIds[j] = gridSearch2.Add(secondLineEntities[j]);
                                    }
                                    splitPoints.Add(new GeoPoint(p));
                                    splitStatuses.Add(NODE_STATUS.NODE_INTERSECTION);
                                    continue;
                                }
                                // p is an end of both lines in this and the next three blocks, so
                                // neither line is split and only the touching ends are marked.
                                if (p == lineEntities[i].Line.From && p == secondLineEntities[j].Line.From)
                                {
                                    if (secondLineEntities[j].FromStatus != NODE_STATUS.NODE_IN)
                                    {
                                        secondLineEntities[j].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(secondLineIds[j]);
                                        secondLineIds[j] = gridSearch2.Add(secondLineEntities[j]);
                                    }
                                    if (lineEntities[i].FromStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                        endStatusChanged = true;
                                    }
                                    continue;
                                }
                                if (p == lineEntities[i].Line.From && p == secondLineEntities[j].Line.To)
                                {
                                    if (secondLineEntities[j].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        secondLineEntities[j].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(secondLineIds[j]);
                                        secondLineIds[j] = gridSearch2.Add(secondLineEntities[j]);
                                    }
                                    if (lineEntities[i].FromStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                        endStatusChanged = true;
                                    }
                                    continue;
                                }
                                if (p == lineEntities[i].Line.To && p == secondLineEntities[j].Line.From)
                                {
                                    if (secondLineEntities[j].FromStatus != NODE_STATUS.NODE_IN)
                                    {
                                        secondLineEntities[j].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(secondLineIds[j]);
                                        secondLineIds[j] = gridSearch2.Add(secondLineEntities[j]);
                                    }
                                    if (lineEntities[i].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        endStatusChanged = true;
                                    }
                                    continue;
                                }
                                if (p == lineEntities[i].Line.To && p == secondLineEntities[j].Line.To)
                                {
                                    if (secondLineEntities[j].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        secondLineEntities[j].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(secondLineIds[j]);
                                        secondLineIds[j] = gridSearch2.Add(secondLineEntities[j]);
                                    }
                                    if (lineEntities[i].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        endStatusChanged = true;
                                    }
                                }
                                continue;
                            }
                            // p is interior to both lines. The second line is replaced by two
                            // pieces meeting at p, and p is queued as a split point of the first
                            // line. Example: a first line (0,0)-(10,0) crossed by (4,-1)-(4,1) and
                            // (7,-1)-(7,1) queues (4,0) and (7,0), and is later cut into three
                            // pieces.
                            CLineEntity crossHead = new CLineEntity();
                            CLineEntity crossTail = new CLineEntity();
                            crossHead.Line.From.CopyFrom(secondLineEntities[j].Line.From);
                            crossHead.Line.To.CopyFrom(p);
                            crossHead.FromStatus = secondLineEntities[j].FromStatus;
                            crossHead.ToStatus = NODE_STATUS.NODE_INTERSECTION;
                            crossTail.Line.From.CopyFrom(p);
                            crossTail.Line.To.CopyFrom(secondLineEntities[j].Line.To);
                            crossTail.FromStatus = NODE_STATUS.NODE_INTERSECTION;
                            crossTail.ToStatus = secondLineEntities[j].ToStatus;
                            gridSearch2.Remove(secondLineIds[j]);
                            gridSearch2.Add(crossHead);
                            gridSearch2.Add(crossTail);
                            splitPoints.Add(new GeoPoint(p));
                            splitStatuses.Add(NODE_STATUS.NODE_INTERSECTION);
                            break;
                        case GEO_STATUS.COLLINEAR:
                            {
                                // Collinear lines can only overlap if their centers are no farther
                                // apart than the sum of their half lengths. Example: lengths 4 and
                                // 2 allow centers up to 3 apart. At exactly 3 the lines touch end
                                // to end and are still processed; at 4 they are skipped.
                                if (!(lineEntities[i].Line.Center.Distance(secondLineEntities[j].Line.Center) <= lineEntities[i].Line.Length / 2.0 + secondLineEntities[j].Line.Length / 2.0))
                                {
                                    break;
                                }
                                List<GeoPoint> overlapPoints = new List<GeoPoint>();
                                List<NODE_STATUS> overlapStatuses = new List<NODE_STATUS>();
                                // The second line is rebuilt from its own ends plus any end of the
                                // first line that falls strictly within it, and such first-line
                                // ends are marked NODE_IN. The second line's own ends are marked
                                // NODE_IN where PtInsideLine places them on the first line, and
                                // otherwise keep their status.
                                if (secondLineEntities[j].Line.PtInsideLine(lineEntities[i].Line.From) && lineEntities[i].Line.From != secondLineEntities[j].Line.From && lineEntities[i].Line.From != secondLineEntities[j].Line.To)
                                {
                                    overlapPoints.Add(new GeoPoint(lineEntities[i].Line.From));
                                    overlapStatuses.Add(NODE_STATUS.NODE_IN);
                                }
                                if (secondLineEntities[j].Line.PtInsideLine(lineEntities[i].Line.To) && lineEntities[i].Line.To != secondLineEntities[j].Line.From && lineEntities[i].Line.To != secondLineEntities[j].Line.To)
                                {
                                    overlapPoints.Add(new GeoPoint(lineEntities[i].Line.To));
                                    overlapStatuses.Add(NODE_STATUS.NODE_IN);
                                }
                                overlapPoints.Add(new GeoPoint(secondLineEntities[j].Line.From));
                                if (lineEntities[i].Line.PtInsideLine(secondLineEntities[j].Line.From))
                                {
                                    overlapStatuses.Add(NODE_STATUS.NODE_IN);
                                }
                                else
                                {
                                    overlapStatuses.Add(secondLineEntities[j].FromStatus);
                                }
                                overlapPoints.Add(new GeoPoint(secondLineEntities[j].Line.To));
                                if (lineEntities[i].Line.PtInsideLine(secondLineEntities[j].Line.To))
                                {
                                    overlapStatuses.Add(NODE_STATUS.NODE_IN);
                                }
                                else
                                {
                                    overlapStatuses.Add(secondLineEntities[j].ToStatus);
                                }
                                // Sorting from the second line's From puts the points in order
                                // along that line and merges duplicates, so each consecutive pair
                                // of points bounds one new piece.
                                SortByDistance(overlapPoints, overlapStatuses, secondLineEntities[j].Line.From);
                                gridSearch2.Remove(secondLineEntities[j].Line);
                                CLineEntity overlapPiece;
                                for (int k = 0; k < overlapPoints.Count - 1; k++)
                                {
                                    overlapPiece = new CLineEntity();
                                    overlapPiece.Line.From.CopyFrom(overlapPoints[k]);
                                    overlapPiece.Line.To.CopyFrom(overlapPoints[k + 1]);
                                    // A piece's ends keep their collected statuses, except that
                                    // NODE_IN is replaced by the numeric status the cast yields: 2
                                    // on both ends when both were NODE_IN, or 1 on the single end
                                    // that was. The first line's pieces below follow the same
                                    // rule.
                                    overlapPiece.FromStatus = (NODE_STATUS)((overlapStatuses[k] == NODE_STATUS.NODE_IN && overlapStatuses[k + 1] == NODE_STATUS.NODE_IN) ? 2 : ((overlapStatuses[k] == NODE_STATUS.NODE_IN) ? 1 : ((int)overlapStatuses[k])));
                                    overlapPiece.ToStatus = (NODE_STATUS)((overlapStatuses[k] == NODE_STATUS.NODE_IN && overlapStatuses[k + 1] == NODE_STATUS.NODE_IN) ? 2 : ((overlapStatuses[k + 1] == NODE_STATUS.NODE_IN) ? 1 : ((int)overlapStatuses[k + 1])));
                                    gridSearch2.Add(overlapPiece);
                                }
                                // Ends of the second line strictly inside the first line become
                                // split points of the first line.
                                if (lineEntities[i].Line.PtInsideLine(secondLineEntities[j].Line.From) && secondLineEntities[j].Line.From != lineEntities[i].Line.From && secondLineEntities[j].Line.From != lineEntities[i].Line.To)
                                {
                                    splitPoints.Add(new GeoPoint(secondLineEntities[j].Line.From));
                                    splitStatuses.Add(NODE_STATUS.NODE_IN);
                                }
                                if (lineEntities[i].Line.PtInsideLine(secondLineEntities[j].Line.To) && secondLineEntities[j].Line.To != lineEntities[i].Line.From && secondLineEntities[j].Line.To != lineEntities[i].Line.To)
                                {
                                    splitPoints.Add(new GeoPoint(secondLineEntities[j].Line.To));
                                    splitStatuses.Add(NODE_STATUS.NODE_IN);
                                }
                                // Ends of the first line that lie on the second line are marked
                                // NODE_IN without becoming split points, since they are already
                                // the first line's own ends.
                                if (secondLineEntities[j].Line.PtInsideLine(lineEntities[i].Line.From))
                                {
                                    lineEntities[i].FromStatus = NODE_STATUS.NODE_IN;
                                    endStatusChanged = true;
                                }
                                if (secondLineEntities[j].Line.PtInsideLine(lineEntities[i].Line.To))
                                {
                                    lineEntities[i].ToStatus = NODE_STATUS.NODE_IN;
                                    endStatusChanged = true;
                                }
                                break;
                            }
                    }
                }
                // A line with no split points and no changed end is left untouched in gridSearch1.
                if (!endStatusChanged && splitPoints.Count == 0)
                {
                    continue;
                }
                // The line's own ends, with their possibly updated statuses, bracket the split
                // points. Sorting from From orders them along the line and merges any split point
                // that coincides with an end or with another split point.
                splitPoints.Add(new GeoPoint(lineEntities[i].Line.From));
                splitStatuses.Add(lineEntities[i].FromStatus);
                splitPoints.Add(new GeoPoint(lineEntities[i].Line.To));
                splitStatuses.Add(lineEntities[i].ToStatus);
                SortByDistance(splitPoints, splitStatuses, lineEntities[i].Line.From);
                // The original line is removed by its geometry and replaced with one piece per
                // consecutive pair of points, so n distinct interior split points give n + 1
                // pieces. With none, the line is re-added as a single piece carrying its new end
                // statuses.
                gridSearch1.Remove(lineEntities[i].Line);
                for (int l = 0; l < splitPoints.Count - 1; l++)
                {
                    CLineEntity piece = new CLineEntity();
                    piece.Line.From.CopyFrom(splitPoints[l]);
                    piece.Line.To.CopyFrom(splitPoints[l + 1]);
                    piece.FromStatus = (NODE_STATUS)((splitStatuses[l] == NODE_STATUS.NODE_IN && splitStatuses[l + 1] == NODE_STATUS.NODE_IN) ? 2 : ((splitStatuses[l] == NODE_STATUS.NODE_IN) ? 1 : ((int)splitStatuses[l])));
                    piece.ToStatus = (NODE_STATUS)((splitStatuses[l] == NODE_STATUS.NODE_IN && splitStatuses[l + 1] == NODE_STATUS.NODE_IN) ? 2 : ((splitStatuses[l + 1] == NODE_STATUS.NODE_IN) ? 1 : ((int)splitStatuses[l + 1])));
                    gridSearch1.Add(piece);
                }
            }
            bool succeeded = true;
            CGridSearch firstResultGrid = new CGridSearch();
            CGridSearch secondResultGrid = new CGridSearch();
            // Each result grid reuses the boundary and cell size of its source grid.
            firstResultGrid.Init(gridSearch1.GetBoundary(), gridSearch1.GetCellSize());
            secondResultGrid.Init(gridSearch2.GetBoundary(), gridSearch2.GetCellSize());
            lineEntities.Clear();
            // lineEntities is reloaded so that classification sees the split pieces rather than
            // the lines visited above.
            gridSearch1.GetAllLines(lineEntities, null);
            if (succeeded)
            {
                // The unknown ends of each piece are classified against the second shape before
                // the piece is judged. The loop stops at the first failure, leaving later pieces
                // unclassified.
                for (int m = 0; m < lineEntities.Count && succeeded; m++)
                {
                    succeeded = AdjustLineEntity(lineEntities[m], gridSearch2);
                    if (succeeded)
                    {
                        succeeded = CheckAndStoreLine1(lineEntities[m], gridSearch2, cbType, firstResultGrid);
                    }
                }
            }
            // gridSearch1 is rebuilt from the classified entities whether or not the pass
            // succeeded, so the point tests of the second pass run against a grid holding these
            // statuses.
            gridSearch1.RemoveAll();
            for (int n = 0; n < lineEntities.Count; n++)
            {
                gridSearch1.Add(lineEntities[n]);
            }
            secondLineEntities.Clear();
            gridSearch2.GetAllLines(secondLineEntities, null);
            // The second pass must follow the first, because CheckAndStoreLine2 removes shared
            // edges from firstResultGrid, which the first pass has just filled.
            if (succeeded)
            {
                for (int i = 0; i < secondLineEntities.Count && succeeded; i++)
                {
                    succeeded = AdjustLineEntity(secondLineEntities[i], gridSearch1);
                    if (succeeded)
                    {
                        succeeded = CheckAndStoreLine2(secondLineEntities[i], gridSearch1, cbType, firstResultGrid, secondResultGrid);
                    }
                }
            }
            gridSearch2.RemoveAll();
            for (int j = 0; j < secondLineEntities.Count; j++)
            {
                gridSearch2.Add(secondLineEntities[j]);
            }
            // Of the two result grids, the one whose pieces were kept for lying inside the other
            // shape is appended reversed: firstResultGrid for SUBSRC and secondResultGrid for
            // SUBDST.
            if (succeeded)
            {
                if (cbType == GEO_CB_TYPE.SUBSRC)
                {
                    bag.Append(firstResultGrid, needInverse: true);
                }
                else
                {
                    bag.Append(firstResultGrid, needInverse: false);
                }
                if (cbType == GEO_CB_TYPE.SUBDST)
                {
                    bag.Append(secondResultGrid, needInverse: true);
                }
                else
                {
                    bag.Append(secondResultGrid, needInverse: false);
                }
            }
            return succeeded;
        }

        /// <summary>
        /// Builds one strip polygon per edge of points, treating the points as a closed chain so
        /// that the last point joins the first. Each strip lies between an edge and a copy of it
        /// shifted by dist along a normal. The turn at each vertex decides how strips end. Joints
        /// of at most 3 degrees share an averaged normal with the neighbouring strip, and a
        /// negative turn at an edge's far end adds a fan of arc points around that vertex. Returns
        /// the number of strips.
        /// </summary>
        protected static long MakeChainOutlinePolygon(List<GeoPoint> points, double dist, List<GeoPolygon> polygons, bool extendArg = false)
        {
            polygons.Clear();
            bool extendEnabled = false;
            double maxArcStep = 22.5;
            List<GeoPoint> chainPoints = new List<GeoPoint>();
            Utility.Copy(chainPoints, points);
            // Consecutive duplicates, including a last point equal to the first, are removed first
            // so that every edge has nonzero length. One strip is then made per remaining point.
            for (int i = chainPoints.Count - 1; i >= 0; i--)
            {
                int prevIndex = (i - 1 + chainPoints.Count) % chainPoints.Count;
                if (chainPoints[i] == chainPoints[prevIndex])
                {
                    chainPoints.RemoveAt(i);
                }
            }
            double endNodeArg;
            GeoPoint startOffset = new GeoPoint();
            GeoPoint endOffset = new GeoPoint();
            GeoPolygon bound = new GeoPolygon();
            for (int i = 0; i < chainPoints.Count; i++)
            {
                int index = (i - 1 + chainPoints.Count) % chainPoints.Count;
                int nextIndex = (i + 1) % chainPoints.Count;
                int afterNextIndex = (i + 2) % chainPoints.Count;
                double nodeArg = GetNodeArg(chainPoints, index);
                endNodeArg = GetNodeArg(chainPoints, i);
                // nodeArg is the turn at point i. At a near-straight joint, averaging the normals
                // of the two edges meeting there gives this strip's start and the previous strip's
                // end the same direction.
                if (Math.Abs(nodeArg) <= 3.0)
                {
                    GeoPoint edgeNormal = chainPoints[nextIndex] - chainPoints[i];
                    edgeNormal.Normalize();
                    edgeNormal.Rotate(90.0);
                    GeoPoint prevEdgeNormal = chainPoints[i] - chainPoints[index];
                    prevEdgeNormal.Normalize();
                    prevEdgeNormal.Rotate(90.0);
                    startOffset = (edgeNormal + prevEdgeNormal) * 0.5;
                    startOffset.Normalize();
                }
                else
                {
                    startOffset = chainPoints[nextIndex] - chainPoints[i];
                    startOffset.Normalize();
                    startOffset.Rotate(90.0);
                }
                if (extendEnabled && extendArg)
                {
                    startOffset.Rotate(10.0);
                }
                bound.RemoveAll();
                // endNodeArg is the turn at the far end of this edge, so it decides how the far side of
                // the strip is closed.
                if (Math.Abs(endNodeArg) <= 3.0)
                {
                    GeoPoint nextEdgeNormal = chainPoints[afterNextIndex] - chainPoints[nextIndex];
                    nextEdgeNormal.Normalize();
                    nextEdgeNormal.Rotate(90.0);
                    GeoPoint edgeNormal = chainPoints[nextIndex] - chainPoints[i];
                    edgeNormal.Normalize();
                    edgeNormal.Rotate(90.0);
                    endOffset = (nextEdgeNormal + edgeNormal) * 0.5;
                    endOffset.Normalize();
                    if (extendEnabled && extendArg)
                    {
                        endOffset.Rotate(-10.0);
                    }
                    bound.Buffer.Add(new GeoPoint(chainPoints[nextIndex]));
                    bound.Buffer.Add(new GeoPoint(chainPoints[i]));
                    bound.Buffer.Add(chainPoints[i] + startOffset * dist);
                    bound.Buffer.Add(chainPoints[nextIndex] + endOffset * dist);
                }
                else
                {
                    endOffset = chainPoints[nextIndex] - chainPoints[i];
                    endOffset.Normalize();
                    endOffset.Rotate(90.0);
                    if (endNodeArg >= 0.0)
                    {
                        if (extendEnabled && extendArg)
                        {
                            endOffset.Rotate(-10.0);
                        }
                        bound.Buffer.Add(new GeoPoint(chainPoints[nextIndex]));
                        bound.Buffer.Add(new GeoPoint(chainPoints[i]));
                        bound.Buffer.Add(chainPoints[i] + startOffset * dist);
                        bound.Buffer.Add(chainPoints[nextIndex] + endOffset * dist);
                    }
                    else
                    {
                        // The negative turn is negated into a positive sweep in degrees. The arc
                        // then rotates endOffset by -arcStep per step until the whole sweep is
                        // covered.
                        endNodeArg = ((!extendEnabled) ? (0.0 - endNodeArg) : (10.0 - endNodeArg));
                        bound.Buffer.Add(new GeoPoint(chainPoints[nextIndex]));
                        bound.Buffer.Add(new GeoPoint(chainPoints[i]));
                        bound.Buffer.Add(chainPoints[i] + startOffset * dist);
                        double arcStep = 0.0;
                        double stepCount = 0.0;
                        // The sweep is split into steps of about maxArcStep. Example: a sweep of
                        // 50 degrees gives 50 / 22.5 = 2.22, whose fraction is below 0.5, so
                        // stepCount is 2, arcStep is 25, and the loop adds three points at 0, -25
                        // and -50 degrees. A sweep under 11.25 degrees rounds to 0 steps and is
                        // raised to one.
                        if (Utility.Modf(endNodeArg / maxArcStep, ref stepCount) >= 0.5)
                        {
                            stepCount += 1.0;
                        }
                        if (stepCount == 0.0)
                        {
                            stepCount = 1.0;
                        }
                        arcStep = endNodeArg / stepCount;
                        for (int k = 0; k <= stepCount; k++)
                        {
                            GeoPoint arcDirection = new GeoPoint(endOffset);
                            arcDirection.Rotate(-(double)k * arcStep);
                            bound.Buffer.Add(chainPoints[nextIndex] + arcDirection * dist);
                        }
                    }
                }
                polygons.Add(new GeoPolygon(bound));
            }
            return polygons.Count;
        }
        /// <summary>
        /// Returns the turn in degrees at points[index + 1], between the edge arriving there and
        /// the edge leaving it. The result lies roughly within (-180, 180], with positive values
        /// for a turn to the left. Example: an edge at 0 degrees followed by one at 90: leavingAngle
        /// becomes -270, the difference 270 is reduced to -90, and 90 is returned.
        /// </summary>
        protected static double GetNodeArg(List<GeoPoint> points, int index)
        {
            int nextIndex = (index + 1) % points.Count;
            int afterNextIndex = (index + 2) % points.Count;
            double arrivingAngle = (points[nextIndex] - points[index]).PolarAngle;
            double leavingAngle = (points[afterNextIndex] - points[nextIndex]).PolarAngle;
            while (leavingAngle > arrivingAngle)
            {
                leavingAngle -= 360.0;
            }
            while (arrivingAngle - leavingAngle >= 360.0)
            {
                leavingAngle += 360.0;
            }
            double difference = arrivingAngle - leavingAngle;
            if (difference > 180.01)
            {
                difference -= 360.0;
            }
            return 0.0 - difference;
        }

        /// <summary>
        /// Wraps each polygon as its own set and merges them all into gridSearch through
        /// AppendPolygonSets. An empty list leaves gridSearch unchanged and returns true.
        /// </summary>
        protected static bool AppendPolygons(CGridSearch gridSearch, List<GeoPolygon> polygons)
        {
            List<GeoPolygonSet> polygonSets = new List<GeoPolygonSet>();
            if (polygons.Count != 0)
            {
                for (int i = 0; i < polygons.Count; i++)
                {
                    polygonSets.Add(new GeoPolygonSet(polygons[i]));
                }
            }
            return AppendPolygonSets(gridSearch, polygonSets);
        }

        /// <summary>
        /// ORs each set into gridSearch in turn, so after a successful call gridSearch holds the
        /// union of its starting lines and all the sets. Each step builds a grid for the set,
        /// combines it with gridSearch into resultGrid, and copies the result back. The loop stops
        /// at the first failed combination and returns false. resultGrid is set up once with
        /// gridSearch's starting boundary and cell size, which the callers enlarge beforehand.
        /// </summary>
        protected static bool AppendPolygonSets(CGridSearch gridSearch, List<GeoPolygonSet> polygonSets)
        {
            CGridSearch resultGrid = new CGridSearch();
            resultGrid.Init(gridSearch.GetBoundary(), gridSearch.GetCellSize());
            bool succeeded = true;
            for (int i = 0; i < polygonSets.Count; i++)
            {
                if (!succeeded)
                {
                    break;
                }
                CGridSearch setGrid = new CGridSearch();
                setGrid.Init(polygonSets[i]);
                // Combin classifies only the line ends still at NODE_UNKNOWN and keeps any other
                // status it finds. The statuses in gridSearch are therefore reset here before each
                // merge.
                gridSearch.ClearNodeStatus();
                // Combin clears resultGrid first and appends only on success. After a failure
                // resultGrid is empty and nothing is copied, and gridSearch keeps the split pieces
                // Combin left in it. A successful combination with no lines copies the empty grid,
                // which empties gridSearch.
                if ((succeeded = Combin(gridSearch, setGrid, GEO_CB_TYPE.OR, resultGrid)) || resultGrid.GetSize() != 0)
                {
                    gridSearch.CopyFrom(resultGrid);
                    resultGrid.RemoveAll();
                }
            }
            return succeeded;
        }
        #region Public
        /// <summary>
        /// Combines two polygon sets by cbType into polygonSet, which always starts as a new set.
        /// Returns false if either input has no bounds, a grid cannot be built, Combin fails, or
        /// the combination yields no lines or lines that do not close into rings. For example, two
        /// shapes with nothing in common under AND give false rather than an empty success.
        /// </summary>
        public static bool CombinePolygonSet(GeoPolygonSet polygonSet1, GeoPolygonSet polygonSet2, out GeoPolygonSet polygonSet, GEO_CB_TYPE cbType)
        {
            polygonSet = new GeoPolygonSet();
            if (polygonSet1.Bounds.Count == 0 || polygonSet2.Bounds.Count == 0)
            {
                return false;
            }
            GeoPolygonSet firstCopy = new GeoPolygonSet(polygonSet1);
            GeoPolygonSet secondCopy = new GeoPolygonSet(polygonSet2);
            // Both copies are shifted so that the midpoint of their two boundary centers lies at
            // the origin, and the result is shifted back at the end. Example: centers (100,0) and
            // (300,0) give an offset of (200,0), so both shapes move by (-200,0).
            GeoPoint offset = (firstCopy.Boundary.Center + secondCopy.Boundary.Center) * 0.5;
            firstCopy.Offset(offset * -1.0);
            secondCopy.Offset(offset * -1.0);
            bool succeeded = false;
            CGridSearch firstGrid = new CGridSearch();
            CGridSearch secondGrid = new CGridSearch();
            if (firstGrid.Init(firstCopy) && secondGrid.Init(secondCopy))
            {
                CGridSearch resultGrid = new CGridSearch();
                GeoBoundary boundary = firstGrid.GetBoundary();
                boundary.Union(secondGrid.GetBoundary());
                // The result grid covers both shapes' boundaries and uses the mean of their two
                // cell sizes.
                double cellSize = (firstGrid.GetCellSize() + secondGrid.GetCellSize()) / 2.0;
                resultGrid.Init(boundary, cellSize);
                if (succeeded = Combin(firstGrid, secondGrid, cbType, resultGrid))
                {
                    // The result's rings are checked against each other by NormalizePolygonSet
                    // before the shift back is applied.
                    if (resultGrid.GetSize() != 0 && MakePolygonSet(resultGrid, polygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK)
                    {
                        NormalizePolygonSet(polygonSet);
                        polygonSet.Offset(offset);
                    }
                    else
                    {
                        succeeded = false;
                    }
                }
            }
            return succeeded;
        }

        /// <summary>
        /// Wraps each polygon as a one-bound set and hands both to CombinePolygonSet.
        /// </summary>
        public static bool CombinePolygon(GeoPolygon polygon1, GeoPolygon polygon2, out GeoPolygonSet polygonSet, GEO_CB_TYPE cbType)
        {
            GeoPolygonSet firstSet = new GeoPolygonSet(polygon1);
            GeoPolygonSet secondSet = new GeoPolygonSet(polygon2);
            return CombinePolygonSet(firstSet, secondSet, out polygonSet, cbType);
        }

        /// <summary>
        /// Merges all sets into one by repeated OR. An empty list succeeds with an empty result,
        /// and a single set is copied as it is. Otherwise the first set seeds a grid and the rest
        /// are appended; a successful merge with no lines returns true with an empty result. The
        /// first element is removed from the caller's list. Unlike CombinePolygonSet, no
        /// NormalizePolygonSet pass runs on the result.
        /// </summary>
        public static bool UnionPolygonSets(List<GeoPolygonSet> polygonSets, out GeoPolygonSet retPolygonSet)
        {
            retPolygonSet = new GeoPolygonSet();
            bool succeeded = false;
            if (polygonSets.Count == 0)
            {
                succeeded = true;
            }
            else if (polygonSets.Count == 1)
            {
                retPolygonSet.CopyFrom(polygonSets[0]);
                succeeded = true;
            }
            else
            {
                GeoBoundary geoBoundary = new GeoBoundary();
                double cellSize = 0.0;
                for (int i = 0; i < polygonSets.Count; i++)
                {
                    if (i == 0)
                    {
                        geoBoundary.CopyFrom(polygonSets[i].Boundary);
                    }
                    else
                    {
                        geoBoundary.Union(polygonSets[i].Boundary);
                    }
                    // meanEdgeLength first sums, over the set's rings, each ring's polyline length
                    // divided by its vertex count, and then becomes their average. cellSize adds
                    // up these per-set averages. Example: two rings with averages 10 and 20 give
                    // 15 for that set.
                    double meanEdgeLength = 0.0;
                    if (polygonSets[i].Bounds.Count != 0)
                    {
                        for (int j = 0; j < polygonSets[i].Bounds.Count; j++)
                        {
                            meanEdgeLength += polygonSets[i].Bounds[j].ConvertToPolyline().Length / (double)polygonSets[i].Bounds[j].Count;
                        }
                    }
                    if (polygonSets[i].Holes.Count != 0)
                    {
                        for (int k = 0; k < polygonSets[i].Holes.Count; k++)
                        {
                            meanEdgeLength += polygonSets[i].Holes[k].ConvertToPolyline().Length / (double)polygonSets[i].Holes[k].Count;
                        }
                    }
                    if (meanEdgeLength > 0.0)
                    {
                        meanEdgeLength /= (double)(polygonSets[i].Bounds.Count + polygonSets[i].Holes.Count);
                        cellSize += meanEdgeLength;
                    }
                }
                // Dividing by the total number of sets counts sets without rings as zero, which
                // lowers the average.
                cellSize /= (double)polygonSets.Count;
                // The boundary is scaled by 1.1 before the grid is set up, and it stays fixed for
                // all later merges.
                geoBoundary.Scale(1.1);
                CGridSearch resultGrid = new CGridSearch();
                resultGrid.Init(geoBoundary, cellSize);
                resultGrid.Append(polygonSets[0], false);
                polygonSets.RemoveAt(0);
                if ((succeeded = AppendPolygonSets(resultGrid, polygonSets)) && resultGrid.GetSize() != 0)
                {
                    succeeded = (MakePolygonSet(resultGrid, retPolygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK);
                }
            }
            return succeeded;
        }

        /// <summary>
        /// Builds a new list of one-bound sets, so the caller's polygon list is not touched when
        /// UnionPolygonSets removes the first entry.
        /// </summary>
        public static bool UnionPolygons(List<GeoPolygon> polygons, out GeoPolygonSet retPolygonSet)
        {
            List<GeoPolygonSet> polygonSets = new List<GeoPolygonSet>();
            if (polygons.Count != 0)
            {
                for (int i = 0; i < polygons.Count; i++)
                {
                    polygonSets.Add(new GeoPolygonSet(polygons[i]));
                }
            }
            return UnionPolygonSets(polygonSets, out retPolygonSet);
        }

        /// <summary>
        /// Approximates a circle of radius dist around p with 16 vertices at 360, 337.5 and so on
        /// down to 22.5 degrees, so the ring runs in decreasing angle order. Always returns true.
        /// </summary>
        public static bool MakeBuffer(GeoPoint p, double dist, out GeoPolygonSet polygonSet)
        {
            polygonSet = new GeoPolygonSet();
            List<GeoPoint> circlePoints = new List<GeoPoint>();
            // Stepping down by 22.5 from 360 stops before reaching 0, so 0 degrees, which
            // coincides with 360, is not added twice.
            double angle = 360.0;
            while (angle > 0.0)
            {
                circlePoints.Add(new GeoPoint(p.x + dist * Math.Cos(Utility.DEG_to_RAD(angle)), p.y + dist * Math.Sin(Utility.DEG_to_RAD(angle))));
                angle -= 22.5;
            }
            polygonSet.Bounds.Add(new GeoPolygon(circlePoints));
            return true;
        }

        /// <summary>
        /// Buffers a line segment by dist. A line no longer than dist / 100 is treated as a point
        /// at its boundary center. Otherwise the two endpoints form the closed chain A, B, A, so
        /// MakeChainOutlinePolygon yields one strip per side. Each strip's far end meets a turn of
        /// -180 degrees and gets a half-circle cap of 8 steps of 22.5 degrees. The strips are then
        /// ORed on a grid and turned into rings.
        /// </summary>
        public static bool MakeBuffer(GeoLine line, double dist, out GeoPolygonSet polygonSet)
        {
            polygonSet = new GeoPolygonSet();
            if (line.Length <= dist / 100.0)
            {
                return MakeBuffer(line.Boundary.Center, dist, out polygonSet);
            }
            List<GeoPoint> chainPoints = new List<GeoPoint>();
            chainPoints.Add(new GeoPoint(line.From));
            chainPoints.Add(new GeoPoint(line.To));
            List<GeoPolygon> strips = new List<GeoPolygon>();
            MakeChainOutlinePolygon(chainPoints, dist, strips, extendArg: true);
            GeoBoundary boundary = line.Boundary;
            if (boundary.west == boundary.east)
            {
                boundary.west -= 0.001;
            }
            if (boundary.south == boundary.north)
            {
                boundary.south -= 0.001;
            }
            // The boundary grows by dist on every side and is then scaled by 1.1, so the strips
            // and caps, which reach dist beyond the line, fall inside the grid.
            boundary.Inflate(dist, dist);
            boundary.Scale(1.1);
            CGridSearch bufferGrid = new CGridSearch();
            double cellSize = dist;
            // Cell size is dist but at least one fiftieth of the larger boundary side. Example:
            // dist 1 and a boundary 200 wide by 40 high give a cellSize of 4.
            double minCellSize = ((!(boundary.Width > boundary.Height)) ? boundary.Height : boundary.Width) / 50.0;
            if (minCellSize > cellSize)
            {
                cellSize = minCellSize;
            }
            // The tolerance is dist divided by one million but never below 0.00001. It stays in
            // Utility.ThreadErrorRange for the whole merge and is cleared before returning.
            // Example: dist 50 gives 0.00005.
            double tolerance = dist / 1000000.0;
            if (tolerance < 1E-05)
            {
                tolerance = 1E-05;
            }
            Utility.ThreadErrorRange = tolerance;
            bufferGrid.Init(boundary, cellSize);
            // The first strip seeds the grid, and the remaining strips are ORed onto it one at a
            // time.
            bufferGrid.Append(strips[0], false);
            strips.RemoveAt(0);
            bool result = false;
            if ((result = AppendPolygons(bufferGrid, strips)) && bufferGrid.GetSize() != 0)
            {
                result = MakePolygonSet(bufferGrid, polygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK;
            }
            Utility.ClearThreadErrorRange();
            return result;
        }

        /// <summary>
        /// Buffers a polyline after simplifying a copy with tolerance dist / 100. With twoFace and
        /// more than two points, the interior points are appended in reverse, so A, B, C becomes
        /// the chain A, B, C, B, which runs out and back with caps at both ends. Otherwise
        /// MakeChainOutlinePolygon closes the chain from the last point back to the first, so a
        /// three-point polyline without twoFace also gets a strip along C to A.
        /// </summary>
        public static bool MakeBuffer(GeoPolyline polyline, double dist, out GeoPolygonSet polygonSet, bool twoFace)
        {
            polygonSet = new GeoPolygonSet();
            GeoPolyline geoPolyline = new GeoPolyline(polyline);
            geoPolyline.Simplify(dist / 100.0, (List<GeoPolyline>)null);
            if (geoPolyline.Length <= dist / 100.0)
            {
                return MakeBuffer(geoPolyline.Boundary.Center, dist, out polygonSet);
            }
            List<GeoPoint> chainPoints = new List<GeoPoint>();
            for (int i = 0; i < geoPolyline.Count; i++)
            {
                chainPoints.Add(new GeoPoint(geoPolyline[i]));
            }
            if (twoFace && geoPolyline.Count > 2)
            {
                for (int j = geoPolyline.Count - 2; j > 0; j--)
                {
                    chainPoints.Add(new GeoPoint(geoPolyline[j]));
                }
            }
            List<GeoPolygon> strips = new List<GeoPolygon>();
            MakeChainOutlinePolygon(chainPoints, dist, strips, extendArg: true);
            GeoBoundary boundary = geoPolyline.Boundary;
            if (boundary.west == boundary.east)
            {
                boundary.west -= 0.001;
            }
            if (boundary.south == boundary.north)
            {
                boundary.south -= 0.001;
            }
            boundary.Inflate(dist, dist);
            boundary.Scale(1.1);
            // Cell size aims at about two cells per polyline point over the boundary's area.
            // Example: a 110 by 110 boundary and 5 points give sqrt(12100 / 10), about 34.8.
            double cellCount = geoPolyline.Count * 2;
            double cellSize = Math.Sqrt(boundary.Width * boundary.Height / cellCount);
            double tolerance = dist / 1000000.0;
            if (tolerance < 1E-05)
            {
                tolerance = 1E-05;
            }
            Utility.ThreadErrorRange = tolerance;
            CGridSearch bufferGrid = new CGridSearch();
            bufferGrid.Init(boundary, cellSize);
            bufferGrid.Append(strips[0], false);
            strips.RemoveAt(0);
            bool result = false;
            if ((result = AppendPolygons(bufferGrid, strips)) && bufferGrid.GetSize() != 0)
            {
                result = MakePolygonSet(bufferGrid, polygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK;
            }
            Utility.ClearThreadErrorRange();
            return result;
        }

        /// <summary>
        /// Buffers a polygon. Strips are built along its simplified outline and ORed onto a grid
        /// that already holds the polygon itself, so the result covers both the polygon and the
        /// strips. A polygon whose simplified boundary is at most dist / 100 wide and high becomes
        /// a point buffer.
        /// </summary>
        public static bool MakeBuffer(GeoPolygon polygon, double dist, out GeoPolygonSet polygonSet)
        {
            polygonSet = new GeoPolygonSet();
            GeoPolygon geoPolygon = new GeoPolygon(polygon);
            geoPolygon.Simplify(dist / 100.0);
            GeoBoundary boundary = geoPolygon.Boundary;
            if (boundary.Width <= dist / 100.0 && boundary.Height <= dist / 100.0)
            {
                return MakeBuffer(boundary.Center, dist, out polygonSet);
            }
            List<GeoPoint> chainPoints = new List<GeoPoint>();
            for (int i = 0; i < geoPolygon.Count; i++)
            {
                chainPoints.Add(geoPolygon[i]);
            }
            List<GeoPolygon> strips = new List<GeoPolygon>();
            // Each strip is offset along its edge's normal, so the polygon's vertex order decides
            // which side of each edge the strips lie on.
            MakeChainOutlinePolygon(chainPoints, dist, strips);
            boundary = geoPolygon.Boundary;
            if (boundary.west == boundary.east)
            {
                boundary.west -= 0.001;
            }
            if (boundary.south == boundary.north)
            {
                boundary.south -= 0.001;
            }
            boundary.Inflate(dist, dist);
            boundary.Scale(1.1);
            CGridSearch bufferGrid = new CGridSearch();
            double cellSize = dist;
            double minCellSize = ((!(boundary.Width > boundary.Height)) ? boundary.Height : boundary.Width) / 50.0;
            if (minCellSize > cellSize)
            {
                cellSize = minCellSize;
            }
            double tolerance = dist / 1000000.0;
            if (tolerance < 1E-05)
            {
                tolerance = 1E-05;
            }
            Utility.ThreadErrorRange = tolerance;
            bufferGrid.Init(boundary, cellSize);
            bufferGrid.Append(geoPolygon, false);
            bool result = false;
            if ((result = AppendPolygons(bufferGrid, strips)) && bufferGrid.GetSize() != 0)
            {
                result = MakePolygonSet(bufferGrid, polygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK;
            }
            Utility.ClearThreadErrorRange();
            return result;
        }

        /// <summary>
        /// Buffers every ring of a polygon set. Each bound and hole is simplified with tolerance
        /// dist / 100, outline strips are built for every non-empty ring, and all the strips are
        /// ORed onto a grid seeded with the whole set. Unlike the other overloads, there is no
        /// point-buffer shortcut for a very small set.
        /// </summary>
        public static bool MakeBuffer(GeoPolygonSet polygonSet, double dist, out GeoPolygonSet retPolygonSet)
        {
            retPolygonSet = new GeoPolygonSet();
            GeoPolygonSet geoPolygonSet = new GeoPolygonSet(polygonSet);
            if (geoPolygonSet.Bounds.Count > 0)
            {
                for (int i = 0; i < geoPolygonSet.Bounds.Count; i++)
                {
                    geoPolygonSet.Bounds[i].Simplify(dist / 100.0);
                }
            }
            if (geoPolygonSet.Holes.Count > 0)
            {
                for (int j = 0; j < geoPolygonSet.Holes.Count; j++)
                {
                    geoPolygonSet.Holes[j].Simplify(dist / 100.0);
                }
            }
            List<GeoPolygon> strips = new List<GeoPolygon>();
            if (geoPolygonSet.Bounds.Count != 0)
            {
                for (int k = 0; k < geoPolygonSet.Bounds.Count; k++)
                {
                    if (geoPolygonSet.Bounds[k].Count != 0)
                    {
                        List<GeoPoint> boundPoints = new List<GeoPoint>();
                        for (int l = 0; l < geoPolygonSet.Bounds[k].Count; l++)
                        {
                            boundPoints.Add(geoPolygonSet.Bounds[k][l]);
                        }
                        List<GeoPolygon> polygons = new List<GeoPolygon>();
                        MakeChainOutlinePolygon(boundPoints, dist, polygons);
                        Utility.Append(strips, polygons);
                    }
                }
            }
            if (geoPolygonSet.Holes.Count != 0)
            {
                for (int m = 0; m < geoPolygonSet.Holes.Count; m++)
                {
                    if (geoPolygonSet.Holes[m].Count != 0)
                    {
                        List<GeoPoint> holePoints = new List<GeoPoint>();
                        // Hole points are fed in reverse order, so each hole's strips fall on the
                        // opposite side of its edges from where its stored order would put them.
                        for (int n = geoPolygonSet.Holes[m].Count - 1; n >= 0; n--)
                        {
                            holePoints.Add(geoPolygonSet.Holes[m][n]);
                        }
                        List<GeoPolygon> holePolygons = new List<GeoPolygon>();
                        MakeChainOutlinePolygon(holePoints, dist, holePolygons);
                        Utility.Append(strips, holePolygons);
                    }
                }
            }
            GeoBoundary boundary = geoPolygonSet.Boundary;
            if (boundary.west == boundary.east)
            {
                boundary.west -= 0.001;
            }
            if (boundary.south == boundary.north)
            {
                boundary.south -= 0.001;
            }
            boundary.Inflate(dist, dist);
            boundary.Scale(1.1);
            CGridSearch bufferGrid = new CGridSearch();
            double cellSize = dist;
            double minCellSize = ((!(boundary.Width > boundary.Height)) ? boundary.Height : boundary.Width) / 50.0;
            if (minCellSize > cellSize)
            {
                cellSize = minCellSize;
            }
            double tolerance = dist / 1000000.0;
            if (tolerance < 1E-05)
            {
                tolerance = 1E-05;
            }
            Utility.ThreadErrorRange = tolerance;
            bufferGrid.Init(boundary, cellSize);
            bufferGrid.Append(geoPolygonSet, false);
            bool result = false;
            if ((result = AppendPolygons(bufferGrid, strips)) && bufferGrid.GetSize() != 0)
            {
                result = MakePolygonSet(bufferGrid, retPolygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK;
            }
            Utility.ClearThreadErrorRange();
            return result;
        }
        #endregion
        /// <summary>
        /// Outcome of MakeConnectedChain, also returned by MakePolygonSet.
        /// </summary>
        protected enum CONNECT_RESULT
        {
            /// <summary>
            /// As the first member its value is 0, which is what MakePolygonSet compares each chain
            /// result against.
            /// </summary>
            CONNECT_OK,
            CONNECT_MANY_BRANCH,
            /// <summary>
            /// The chain could not continue from its current end, or did not get back to its first
            /// point.
            /// </summary>
            CONNECT_NO_BRANCH,
            /// <summary>
            /// Returned by MakePolygonSet for a grid with fewer than three lines.
            /// </summary>
            CONNECT_ERR
        }
    }
}
