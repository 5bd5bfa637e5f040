namespace WelvaLin.Geometry
{
    using WelvaLin.Geometry;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Combines polygon areas by splitting every edge of two outlines at their mutual crossings,
    /// classifying each piece against the other outline, keeping the pieces the operation asks for
    /// and chaining them back into closed rings. It also builds buffer zones as the union of an
    /// input shape with offset strips along its edges.
    /// </summary>
    internal class CGeoCombineEngine
    {
        /// <summary>
        /// Walks one ring out of the line index, starting from its first line and following the
        /// line whose From equals the current last point. It stops once the last point equals the
        /// first. An empty index returns CONNECT_OK with an empty point list. With needRemove true,
        /// every line used is taken out of the index, so repeated calls consume the index ring by
        /// ring.
        /// </summary>
        protected static CONNECT_RESULT MakeConnectedChain(CGridSearch gridSearch, List<GeoPoint> points, bool needRemove = false)
        {
            points.Clear();
            CONNECT_RESULT cONNECT_OK = CONNECT_RESULT.CONNECT_OK;
            if (gridSearch.GetSize() == 0)
            {
                return cONNECT_OK;
            }
            gridSearch.GetFirstEntity(out CLineEntity lineEntity, out int num, needRemove);
            points.Add(new GeoPoint(lineEntity.Line.From));
            points.Add(new GeoPoint(lineEntity.Line.To));
            List<CLineEntity> lineEntities = new List<CLineEntity>();
            List<int> list = new List<int>();
            // The chain is closed when the last point returns to the first, so a ring is always
            // reported with its start point repeated at the end.
            while (cONNECT_OK == CONNECT_RESULT.CONNECT_OK && points[0] != points[points.Count - 1])
            {
                if (gridSearch.SearchLine(points[points.Count - 1], lineEntities, list) <= 0)
                {
                    cONNECT_OK = CONNECT_RESULT.CONNECT_NO_BRANCH;
                    break;
                }
                List<int> list2 = new List<int>();
                for (int i = 0; i < lineEntities.Count; i++)
                {
                    // Skips a line that exactly repeats the last step taken, so the walk does not
                    // pick up the line it just followed.
                    if (lineEntities[i].Line.From != points[points.Count - 2] || lineEntities[i].Line.To != points[points.Count - 1])
                    {
                        if (lineEntities[i].Line.From == points[points.Count - 1])
                        {
                            list2.Add(i);
                            break;
                        }
                    }
                }
                // No line continues from the current end, so the walk stops here. The check after
                // the loop then turns the result into CONNECT_NO_BRANCH, because the ring is still
                // open.
                if (list2.Count == 0)
                {
                    break;
                }
                points.Add(new GeoPoint(lineEntities[list2[0]].Line.To));
                if (needRemove)
                {
                    gridSearch.Remove(list[list2[0]]);
                }
                if (list2.Count > 1)
                {
                    cONNECT_OK = CONNECT_RESULT.CONNECT_MANY_BRANCH;
                }
            }
            // Any exit with an open chain counts as a failure. Callers only accept CONNECT_OK, so
            // an open ring makes the whole combine fail.
            if (cONNECT_OK == CONNECT_RESULT.CONNECT_OK && points[0] != points[points.Count - 1])
            {
                cONNECT_OK = CONNECT_RESULT.CONNECT_NO_BRANCH;
            }
            return cONNECT_OK;
        }

        /// <summary>
        /// Classifies a point against the outline held in gridSearch. It returns false only for
        /// NODE_UNKNOWN, and in that case both out flags stay false. inBound is true only for
        /// NODE_IN, where the point lies on that outline. Any status not listed also returns true,
        /// with both flags false.
        /// </summary>
        protected static bool IsInside(GeoPoint p, CGridSearch gridSearch, out bool inside, out bool inBound)
        {
            NODE_STATUS nODE_STATUS = gridSearch.CheckPointStatus(p, false);
            bool result = false;
            inside = false;
            inBound = false;
            switch (nODE_STATUS)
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
                default:
                    result = true;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Resolves only the endpoints still marked NODE_UNKNOWN, and leaves endpoints already
        /// marked as in, inside or intersection as they are. It returns false if either endpoint
        /// could not be classified. The caller then stops classifying the remaining lines.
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
        /// Decides whether a piece of the first outline belongs in the result for cbType, and
        /// stores a copy in bag. The rule is: AND and SUBSRC keep pieces inside the second outline,
        /// OR and SUBDST keep pieces outside it. Pieces lying on the shared boundary (both ends
        /// NODE_IN) are always kept here, and CheckAndStoreLine2 later removes them again where the
        /// operation needs that. It returns false when a piece cannot be classified.
        /// </summary>
        protected static bool CheckAndStoreLine1(CLineEntity lineEntity, CGridSearch gridSearch, GEO_CB_TYPE cbType, CGridSearch bag)
        {
            bool result = true;
            NODE_STATUS nODE_STATUS = NODE_STATUS.NODE_UNKNOWN;
            // When both ends sit on the other outline, the ends alone cannot tell which side the
            // piece runs on, so the midpoint is tested instead. Example: a piece from (0,0) to
            // (2,0), with both ends on the other boundary, is judged by (1,0).
            if ((lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION && IsInside(lineEntity.Line.Center, gridSearch, out bool inside, out bool inBound)) || ((lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN) && (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION || lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION) && IsInside(lineEntity.Line.Center, gridSearch, out inside, out inBound)))
            {
                // The midpoint is also on the boundary, so the whole piece runs along the other
                // outline. Both ends are promoted to NODE_IN so that the shared-edge rules below
                // apply.
                if (inside && inBound)
                {
                    lineEntity.FromStatus = NODE_STATUS.NODE_IN;
                    lineEntity.ToStatus = NODE_STATUS.NODE_IN;
                    nODE_STATUS = NODE_STATUS.NODE_IN;
                }
                else if (inside)
                {
                    nODE_STATUS = NODE_STATUS.NODE_INSIDE;
                }
                else
                {
                    nODE_STATUS = NODE_STATUS.NODE_OUTSIDE;
                }
            }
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
                        if (nODE_STATUS == NODE_STATUS.NODE_INSIDE)
                        {
                            bag.Add(new CLineEntity(lineEntity));
                        }
                        else if (nODE_STATUS == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    // One end is on the boundary but the midpoint could not be resolved, so the
                    // piece cannot be placed and the combine fails.
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN)
                    {
                        result = false;
                        break;
                    }
                    break;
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
                        if (nODE_STATUS == NODE_STATUS.NODE_OUTSIDE)
                        {
                            bag.Add(new CLineEntity(lineEntity));
                        }
                        else if (nODE_STATUS == NODE_STATUS.NODE_UNKNOWN)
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
                        if (nODE_STATUS == NODE_STATUS.NODE_OUTSIDE)
                        {
                            bag.Add(new CLineEntity(lineEntity));
                        }
                        else if (nODE_STATUS == NODE_STATUS.NODE_UNKNOWN)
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
                        if (nODE_STATUS == NODE_STATUS.NODE_INSIDE)
                        {
                            bag.Add(new CLineEntity(lineEntity));
                        }
                        else if (nODE_STATUS == NODE_STATUS.NODE_UNKNOWN)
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
        /// Decides for each piece of the second outline. Pieces on the kept side go into bag
        /// directly, as the entity itself rather than a copy. AND and SUBDST keep the inside
        /// pieces, OR and SUBSRC keep the outside pieces. Shared edges (both ends NODE_IN) are
        /// never added here. Instead, the copy that the first pass stored in bag1 is removed for
        /// them.
        /// </summary>
        protected static bool CheckAndStoreLine2(CLineEntity lineEntity, CGridSearch gridSearch, GEO_CB_TYPE cbType, CGridSearch bag1, CGridSearch bag)
        {
            bool result = true;
            NODE_STATUS nODE_STATUS = NODE_STATUS.NODE_UNKNOWN;
            if ((lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION && IsInside(lineEntity.Line.Center, gridSearch, out bool inside, out bool inBound)) || ((lineEntity.FromStatus == NODE_STATUS.NODE_IN || lineEntity.ToStatus == NODE_STATUS.NODE_IN) && (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION || lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION) && IsInside(lineEntity.Line.Center, gridSearch, out inside, out inBound)))
            {
                if (inside && inBound)
                {
                    lineEntity.FromStatus = NODE_STATUS.NODE_IN;
                    lineEntity.ToStatus = NODE_STATUS.NODE_IN;
                    nODE_STATUS = NODE_STATUS.NODE_IN;
                }
                else if (inside)
                {
                    nODE_STATUS = NODE_STATUS.NODE_INSIDE;
                }
                else
                {
                    nODE_STATUS = NODE_STATUS.NODE_OUTSIDE;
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
                        // For AND and OR, the matching line in bag1 is looked up with From and To
                        // swapped. For the two subtractions it is looked up in the same direction.
                        bag1.Remove(new GeoLine(lineEntity.Line.To, lineEntity.Line.From));
                        break;
                    }
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INTERSECTION && lineEntity.ToStatus == NODE_STATUS.NODE_INTERSECTION)
                    {
                        if (nODE_STATUS == NODE_STATUS.NODE_INSIDE)
                        {
                            bag.Add(lineEntity);
                        }
                        else if (nODE_STATUS == NODE_STATUS.NODE_UNKNOWN)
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
                        if (nODE_STATUS == NODE_STATUS.NODE_OUTSIDE)
                        {
                            bag.Add(lineEntity);
                        }
                        else if (nODE_STATUS == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    break;
                case GEO_CB_TYPE.SUBDST:
                    if (lineEntity.FromStatus == NODE_STATUS.NODE_INSIDE || lineEntity.ToStatus == NODE_STATUS.NODE_INSIDE)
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
                        if (nODE_STATUS == NODE_STATUS.NODE_INSIDE)
                        {
                            bag.Add(lineEntity);
                        }
                        else if (nODE_STATUS == NODE_STATUS.NODE_UNKNOWN)
                        {
                            result = false;
                        }
                        break;
                    }
                    break;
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
                        if (nODE_STATUS == NODE_STATUS.NODE_OUTSIDE)
                        {
                            bag.Add(lineEntity);
                        }
                        else if (nODE_STATUS == NODE_STATUS.NODE_UNKNOWN)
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
        /// Turns all lines in the index into closed rings. With needRemove false the lines are
        /// chained from a copy, so the caller's index keeps its lines. An index with fewer than 3
        /// lines gives CONNECT_ERR and an empty set. Rings reported as clockwise by
        /// Utility.IsClockwise become bounds, and the others become holes.
        /// </summary>
        protected static CONNECT_RESULT MakePolygonSet(CGridSearch gridSearch, GeoPolygonSet polygonSet, bool needRemove)
        {
            CONNECT_RESULT result = CONNECT_RESULT.CONNECT_ERR;
            polygonSet.RemoveAll();
            CGridSearch cGridSearch = null;
            if (needRemove)
            {
                cGridSearch = gridSearch;
            }
            else
            {
                cGridSearch = new CGridSearch();
                cGridSearch.CopyFrom(gridSearch);
            }
            if (cGridSearch.GetSize() < 3)
            {
                return result;
            }
            result = CONNECT_RESULT.CONNECT_OK;
            List<GeoPoint> list = new List<GeoPoint>();
            while (cGridSearch.GetSize() != 0)
            {
                // needRemove is always true here, whatever the caller asked for, because the loop
                // ends only once every line has been consumed from cGridSearch, which is a copy
                // when the caller asked to keep its lines.
                if ((result = MakeConnectedChain(cGridSearch, list, needRemove: true)) != 0)
                {
                    break;
                }
                // Chains with fewer than 3 points cannot enclose an area and are dropped without
                // ending the loop.
                if (list.Count >= 3)
                {
                    if (Utility.IsClockwise(list))
                    {
                        polygonSet.Bounds.Add(new GeoPolygon(list));
                        continue;
                    }
                    polygonSet.Holes.Add(new GeoPolygon(list));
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
                    // (num - 1 + count) % count wraps index 0 to the last point.
                    for (int num = count - 1; num >= 0; num--)
                    {
                        if (polygonSet.Bounds[i].Buffer[num] == polygonSet.Bounds[i].Buffer[(num - 1 + count) % count])
                        {
                            polygonSet.Bounds[i].Buffer.RemoveAt(num);
                        }
                    }
                }
            }
            if (polygonSet.Holes.Count != 0)
            {
                for (int j = 0; j < polygonSet.Holes.Count; j++)
                {
                    int count2 = polygonSet.Holes[j].Buffer.Count;
                    for (int num2 = count2 - 1; num2 >= 0; num2--)
                    {
                        if (polygonSet.Holes[j].Buffer[num2] == polygonSet.Holes[j].Buffer[(num2 - 1 + count2) % count2])
                        {
                            polygonSet.Holes[j].Buffer.RemoveAt(num2);
                        }
                    }
                }
            }
            // If a chain failed after every line had already been used, the set is still accepted
            // as complete.
            if (cGridSearch.GetSize() == 0)
            {
                result = CONNECT_RESULT.CONNECT_OK;
            }
            return result;
        }

        /// <summary>
        /// Sorts points, and their statuses in parallel, by distance from basePoint, so the pieces
        /// of a split line follow it from that end. It then merges points that are equal to the
        /// point before them. The merged status takes NODE_IN over anything else, and
        /// NODE_INTERSECTION over NODE_UNKNOWN. Example: (5,0) with INTERSECTION and (5,0) with
        /// UNKNOWN become one point with INTERSECTION. Lists of 0 or 1 point are left as they are.
        /// </summary>
        protected static void SortByDistance(List<GeoPoint> points, List<NODE_STATUS> pointStatuss, GeoPoint basePoint)
        {
            if (points.Count <= 1)
            {
                return;
            }
            List<double> list = new List<double>();
            for (int i = 0; i < points.Count; i++)
            {
                list.Add(basePoint.Distance(points[i]));
            }
            // Exchange sort over all pairs. Each swap must move the point, its status and its
            // distance together, or the three lists lose their alignment.
            for (int j = 0; j < points.Count - 1; j++)
            {
                for (int k = j + 1; k < points.Count; k++)
                {
                    if (!(list[j] > list[k]))
                    {
                        continue;
                    }
                    GeoPoint value = points[j];
                    points[j] = points[k];
                    points[k] = value;
                    NODE_STATUS value2 = pointStatuss[j];
                    pointStatuss[j] = pointStatuss[k];
                    pointStatuss[k] = value2;
                    double value3 = list[j];
                    list[j] = list[k];
                    list[k] = value3;
                }
            }
            // Only neighbours are compared, which relies on the sort having placed equal points
            // next to each other.
            for (int num = points.Count - 1; num >= 0; num--)
            {
                if (num > 0 && points[num] == points[num - 1])
                {
                    if (pointStatuss[num] == NODE_STATUS.NODE_IN)
                    {
                        pointStatuss[num - 1] = NODE_STATUS.NODE_IN;
                    }
                    else if (pointStatuss[num] == NODE_STATUS.NODE_INTERSECTION && pointStatuss[num - 1] == NODE_STATUS.NODE_UNKNOWN)
                    {
                        pointStatuss[num - 1] = NODE_STATUS.NODE_INTERSECTION;
                    }
                    points.RemoveAt(num);
                    pointStatuss.RemoveAt(num);
                    list.RemoveAt(num);
                }
            }
        }

        /// <summary>
        /// Cleans the set after chaining. A bound is dropped when its first vertex lies in some
        /// hole. All holes are dropped when no bound remains. A hole is dropped when its first
        /// vertex lies in no bound. Only the first vertex of each ring is tested.
        /// </summary>
        protected static void NormalizePolygonSet(GeoPolygonSet polygonSet)
        {
            if (polygonSet.Holes.Count > 0 && polygonSet.Bounds.Count > 0)
            {
                bool ishit = false;
                // Runs backwards because bounds are removed inside the loop.
                for (int num = polygonSet.Bounds.Count - 1; num >= 0; num--)
                {
                    for (int i = 0; i < polygonSet.Holes.Count; i++)
                    {
                        if (polygonSet.Holes[i].PtInPolygon(polygonSet.Bounds[num][0], ref ishit))
                        {
                            polygonSet.Bounds.RemoveAt(num);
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
            bool ishit2 = false;
            for (int num2 = polygonSet.Holes.Count - 1; num2 >= 0; num2--)
            {
                bool flag = false;
                for (int j = 0; j < polygonSet.Bounds.Count; j++)
                {
                    if (polygonSet.Bounds[j].PtInPolygon(polygonSet.Holes[num2][0], ref ishit2))
                    {
                        flag = true;
                        break;
                    }
                }
                if (!flag)
                {
                    polygonSet.Holes.RemoveAt(num2);
                }
            }
        }

        /// <summary>
        /// Combines the outlines in gridSearch1 and gridSearch2 into bag with the rule of cbType.
        /// Both input indexes are changed: their lines are split at every crossing and stored back
        /// with updated end statuses. Callers must therefore pass indexes they can spare. Returns
        /// false when some piece could not be classified.
        /// </summary>
        protected static bool Combin(CGridSearch gridSearch1, CGridSearch gridSearch2, GEO_CB_TYPE cbType, CGridSearch bag)
        {
            bag.RemoveAll();
            List<CLineEntity> lineEntities = new List<CLineEntity>();
            List<CLineEntity> lineEntities2 = new List<CLineEntity>();
            List<int> num = new List<int>();
            List<int> list = new List<int>();
            gridSearch1.GetAllLines(lineEntities, num);
            for (int i = 0; i < lineEntities.Count; i++)
            {
                GeoBoundary boundary = lineEntities[i].Line.Boundary;
                // A horizontal or vertical line has a box of zero width or height. Widening it by
                // 0.001 keeps the box search able to hit lines in neighbouring cells.
                if (boundary.west == boundary.east)
                {
                    boundary.west -= 0.001;
                }
                if (boundary.south == boundary.north)
                {
                    boundary.south -= 0.001;
                }
                // The list ids returned here are used below to remove the exact line from
                // gridSearch2 before its split pieces are added.
                gridSearch2.SearchLine(boundary, lineEntities2, list);
                if (lineEntities2.Count == 0)
                {
                    continue;
                }
                // list2 and list3 collect the points where the current line must be split, and
                // their statuses. flag records that only its end statuses changed.
                List<GeoPoint> list2 = new List<GeoPoint>();
                List<NODE_STATUS> list3 = new List<NODE_STATUS>();
                bool flag = false;
                GeoPoint p = new GeoPoint();
                for (int j = 0; j < lineEntities2.Count; j++)
                {
                    switch (lineEntities[i].Line.Intersect(lineEntities2[j].Line, p, false))
                    {
                        case GEO_STATUS.SKEW_CROSS:
                            // The crossing point is an endpoint of one of the two lines, so only
                            // the line whose interior is hit needs splitting. The other line only
                            // has the status of its touching end updated.
                            if (p == lineEntities[i].Line.From || p == lineEntities[i].Line.To || p == lineEntities2[j].Line.From || p == lineEntities2[j].Line.To)
                            {
                                // The crossing hits the interior of the second line at an end of
                                // the first line, so the second line is split in two. An end
                                // already marked NODE_IN keeps that mark, because lying on a
                                // shared edge ranks above a single crossing.
                                if ((p == lineEntities[i].Line.From || p == lineEntities[i].Line.To) && p != lineEntities2[j].Line.From && p != lineEntities2[j].Line.To)
                                {
                                    CLineEntity cLineEntity3 = new CLineEntity();
                                    CLineEntity cLineEntity4 = new CLineEntity();
                                    cLineEntity3.Line.From.CopyFrom(lineEntities2[j].Line.From);
                                    cLineEntity3.Line.To.CopyFrom(p);
                                    cLineEntity3.FromStatus = lineEntities2[j].FromStatus;
                                    cLineEntity3.ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                    cLineEntity4.Line.From.CopyFrom(p);
                                    cLineEntity4.Line.To.CopyFrom(lineEntities2[j].Line.To);
                                    cLineEntity4.FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                    cLineEntity4.ToStatus = lineEntities2[j].ToStatus;
                                    gridSearch2.Remove(list[j]);
                                    gridSearch2.Add(cLineEntity3);
                                    gridSearch2.Add(cLineEntity4);
                                    if (p == lineEntities[i].Line.From)
                                    {
                                        if (lineEntities[i].FromStatus != NODE_STATUS.NODE_IN)
                                        {
                                            lineEntities[i].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                            flag = true;
                                        }
                                    }
                                    else if (lineEntities[i].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        flag = true;
                                    }
                                    continue;
                                }
                                // The crossing hits the interior of the first line at an end of
                                // the second line. The second line is re-added with its updated
                                // status, and its new id is kept in list so that a later match in
                                // this loop removes the right entry.
                                if ((p == lineEntities2[j].Line.From || p == lineEntities2[j].Line.To) && p != lineEntities[i].Line.From && p != lineEntities[i].Line.To)
                                {
                                    if (p == lineEntities2[j].Line.From)
                                    {
                                        if (lineEntities2[j].FromStatus != NODE_STATUS.NODE_IN)
                                        {
                                            lineEntities2[j].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                            gridSearch2.Remove(list[j]);
                                            list[j] = gridSearch2.Add(lineEntities2[j]);
                                        }
                                    }
                                    else if (lineEntities2[j].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities2[j].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(list[j]);
                                        list[j] = gridSearch2.Add(lineEntities2[j]);
                                    }
                                    list2.Add(new GeoPoint(p));
                                    list3.Add(NODE_STATUS.NODE_INTERSECTION);
                                    continue;
                                }
                                // The two lines only meet at shared endpoints. Neither line is
                                // split, and only the touching ends are marked.
                                if (p == lineEntities[i].Line.From && p == lineEntities2[j].Line.From)
                                {
                                    if (lineEntities2[j].FromStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities2[j].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(list[j]);
                                        list[j] = gridSearch2.Add(lineEntities2[j]);
                                    }
                                    if (lineEntities[i].FromStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                        flag = true;
                                    }
                                    continue;
                                }
                                if (p == lineEntities[i].Line.From && p == lineEntities2[j].Line.To)
                                {
                                    if (lineEntities2[j].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities2[j].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(list[j]);
                                        list[j] = gridSearch2.Add(lineEntities2[j]);
                                    }
                                    if (lineEntities[i].FromStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                        flag = true;
                                    }
                                    continue;
                                }
                                if (p == lineEntities[i].Line.To && p == lineEntities2[j].Line.From)
                                {
                                    if (lineEntities2[j].FromStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities2[j].FromStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(list[j]);
                                        list[j] = gridSearch2.Add(lineEntities2[j]);
                                    }
                                    if (lineEntities[i].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        flag = true;
                                    }
                                    continue;
                                }
                                if (p == lineEntities[i].Line.To && p == lineEntities2[j].Line.To)
                                {
                                    if (lineEntities2[j].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities2[j].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        gridSearch2.Remove(list[j]);
                                        list[j] = gridSearch2.Add(lineEntities2[j]);
                                    }
                                    if (lineEntities[i].ToStatus != NODE_STATUS.NODE_IN)
                                    {
                                        lineEntities[i].ToStatus = NODE_STATUS.NODE_INTERSECTION;
                                        flag = true;
                                    }
                                }
                                continue;
                            }
                            // A proper crossing inside both lines: the second line is split here
                            // and the point is queued as a split point for the first line.
                            CLineEntity cLineEntity5 = new CLineEntity();
                            CLineEntity cLineEntity6 = new CLineEntity();
                            cLineEntity5.Line.From.CopyFrom(lineEntities2[j].Line.From);
                            cLineEntity5.Line.To.CopyFrom(p);
                            cLineEntity5.FromStatus = lineEntities2[j].FromStatus;
                            cLineEntity5.ToStatus = NODE_STATUS.NODE_INTERSECTION;
                            cLineEntity6.Line.From.CopyFrom(p);
                            cLineEntity6.Line.To.CopyFrom(lineEntities2[j].Line.To);
                            cLineEntity6.FromStatus = NODE_STATUS.NODE_INTERSECTION;
                            cLineEntity6.ToStatus = lineEntities2[j].ToStatus;
                            gridSearch2.Remove(list[j]);
                            gridSearch2.Add(cLineEntity5);
                            gridSearch2.Add(cLineEntity6);
                            list2.Add(new GeoPoint(p));
                            list3.Add(NODE_STATUS.NODE_INTERSECTION);
                            break;
                        case GEO_STATUS.COLLINEAR:
                            {
                                // Collinear lines overlap only if the distance between their
                                // centres is at most the sum of their half lengths. Example:
                                // lengths 4 and 2 with centres 3 apart give 3 <= 2 + 1, so the
                                // lines touch.
                                if (!(lineEntities[i].Line.Center.Distance(lineEntities2[j].Line.Center) <= lineEntities[i].Line.Length / 2.0 + lineEntities2[j].Line.Length / 2.0))
                                {
                                    break;
                                }
                                List<GeoPoint> list4 = new List<GeoPoint>();
                                List<NODE_STATUS> list5 = new List<NODE_STATUS>();
                                // Ends of the first line lying strictly inside the second line
                                // become split points of the second line, marked NODE_IN because
                                // they lie on both outlines.
                                if (lineEntities2[j].Line.PtInsideLine(lineEntities[i].Line.From) && lineEntities[i].Line.From != lineEntities2[j].Line.From && lineEntities[i].Line.From != lineEntities2[j].Line.To)
                                {
                                    list4.Add(new GeoPoint(lineEntities[i].Line.From));
                                    list5.Add(NODE_STATUS.NODE_IN);
                                }
                                if (lineEntities2[j].Line.PtInsideLine(lineEntities[i].Line.To) && lineEntities[i].Line.To != lineEntities2[j].Line.From && lineEntities[i].Line.To != lineEntities2[j].Line.To)
                                {
                                    list4.Add(new GeoPoint(lineEntities[i].Line.To));
                                    list5.Add(NODE_STATUS.NODE_IN);
                                }
                                list4.Add(new GeoPoint(lineEntities2[j].Line.From));
                                if (lineEntities[i].Line.PtInsideLine(lineEntities2[j].Line.From))
                                {
                                    list5.Add(NODE_STATUS.NODE_IN);
                                }
                                else
                                {
                                    list5.Add(lineEntities2[j].FromStatus);
                                }
                                list4.Add(new GeoPoint(lineEntities2[j].Line.To));
                                if (lineEntities[i].Line.PtInsideLine(lineEntities2[j].Line.To))
                                {
                                    list5.Add(NODE_STATUS.NODE_IN);
                                }
                                else
                                {
                                    list5.Add(lineEntities2[j].ToStatus);
                                }
                                // After sorting from the second line's From, consecutive points
                                // give the pieces of the second line in order.
                                SortByDistance(list4, list5, lineEntities2[j].Line.From);
                                gridSearch2.Remove(lineEntities2[j].Line);
                                CLineEntity cLineEntity7;
                                for (int k = 0; k < list4.Count - 1; k++)
                                {
                                    cLineEntity7 = new CLineEntity();
                                    cLineEntity7.Line.From.CopyFrom(list4[k]);
                                    cLineEntity7.Line.To.CopyFrom(list4[k + 1]);
                                    // A piece with both ends on the shared stretch gets one fixed
                                    // status code on both ends. A piece with only one such end
                                    // gets another fixed code on that end, and the remaining end
                                    // keeps its own status.
                                    cLineEntity7.FromStatus = (NODE_STATUS)((list5[k] == NODE_STATUS.NODE_IN && list5[k + 1] == NODE_STATUS.NODE_IN) ? 2 : ((list5[k] == NODE_STATUS.NODE_IN) ? 1 : ((int)list5[k])));
                                    cLineEntity7.ToStatus = (NODE_STATUS)((list5[k] == NODE_STATUS.NODE_IN && list5[k + 1] == NODE_STATUS.NODE_IN) ? 2 : ((list5[k + 1] == NODE_STATUS.NODE_IN) ? 1 : ((int)list5[k + 1])));
                                    gridSearch2.Add(cLineEntity7);
                                }
                                // Ends of the second line strictly inside the first line become
                                // split points of the first line, so both outlines break at the
                                // same places.
                                if (lineEntities[i].Line.PtInsideLine(lineEntities2[j].Line.From) && lineEntities2[j].Line.From != lineEntities[i].Line.From && lineEntities2[j].Line.From != lineEntities[i].Line.To)
                                {
                                    list2.Add(new GeoPoint(lineEntities2[j].Line.From));
                                    list3.Add(NODE_STATUS.NODE_IN);
                                }
                                if (lineEntities[i].Line.PtInsideLine(lineEntities2[j].Line.To) && lineEntities2[j].Line.To != lineEntities[i].Line.From && lineEntities2[j].Line.To != lineEntities[i].Line.To)
                                {
                                    list2.Add(new GeoPoint(lineEntities2[j].Line.To));
                                    list3.Add(NODE_STATUS.NODE_IN);
                                }
                                if (lineEntities2[j].Line.PtInsideLine(lineEntities[i].Line.From))
                                {
                                    lineEntities[i].FromStatus = NODE_STATUS.NODE_IN;
                                    flag = true;
                                }
                                if (lineEntities2[j].Line.PtInsideLine(lineEntities[i].Line.To))
                                {
                                    lineEntities[i].ToStatus = NODE_STATUS.NODE_IN;
                                    flag = true;
                                }
                                break;
                            }
                    }
                }
                // The current line neither crosses nor touches anything, so it stays in
                // gridSearch1 unchanged.
                if (!flag && list2.Count == 0)
                {
                    continue;
                }
                // The line's own ends are added to its split points. After sorting from From, each
                // pair of neighbours is one piece, so n split points give n + 1 pieces.
                list2.Add(new GeoPoint(lineEntities[i].Line.From));
                list3.Add(lineEntities[i].FromStatus);
                list2.Add(new GeoPoint(lineEntities[i].Line.To));
                list3.Add(lineEntities[i].ToStatus);
                SortByDistance(list2, list3, lineEntities[i].Line.From);
                gridSearch1.Remove(lineEntities[i].Line);
                for (int l = 0; l < list2.Count - 1; l++)
                {
                    CLineEntity cLineEntity8 = new CLineEntity();
                    cLineEntity8.Line.From.CopyFrom(list2[l]);
                    cLineEntity8.Line.To.CopyFrom(list2[l + 1]);
                    cLineEntity8.FromStatus = (NODE_STATUS)((list3[l] == NODE_STATUS.NODE_IN && list3[l + 1] == NODE_STATUS.NODE_IN) ? 2 : ((list3[l] == NODE_STATUS.NODE_IN) ? 1 : ((int)list3[l])));
                    cLineEntity8.ToStatus = (NODE_STATUS)((list3[l] == NODE_STATUS.NODE_IN && list3[l + 1] == NODE_STATUS.NODE_IN) ? 2 : ((list3[l + 1] == NODE_STATUS.NODE_IN) ? 1 : ((int)list3[l + 1])));
                    gridSearch1.Add(cLineEntity8);
                }
            }
            bool flag2 = true;
            CGridSearch cGridSearch = new CGridSearch();
            CGridSearch cGridSearch2 = new CGridSearch();
            // Separate result indexes for each side, so that CheckAndStoreLine2 can remove shared
            // edges from the first side's pieces while it fills the second.
            cGridSearch.Init(gridSearch1.GetBoundary(), gridSearch1.GetCellSize());
            cGridSearch2.Init(gridSearch2.GetBoundary(), gridSearch2.GetCellSize());
            lineEntities.Clear();
            gridSearch1.GetAllLines(lineEntities, null);
            if (flag2)
            {
                for (int m = 0; m < lineEntities.Count && flag2; m++)
                {
                    flag2 = AdjustLineEntity(lineEntities[m], gridSearch2);
                    if (flag2)
                    {
                        flag2 = CheckAndStoreLine1(lineEntities[m], gridSearch2, cbType, cGridSearch);
                    }
                }
            }
            // The indexes are rebuilt from the lists because the classification changed end
            // statuses on these entities. Afterwards the indexes hold the same lines with their
            // updated statuses.
            gridSearch1.RemoveAll();
            for (int n = 0; n < lineEntities.Count; n++)
            {
                gridSearch1.Add(lineEntities[n]);
            }
            lineEntities2.Clear();
            gridSearch2.GetAllLines(lineEntities2, null);
            if (flag2)
            {
                for (int num2 = 0; num2 < lineEntities2.Count && flag2; num2++)
                {
                    flag2 = AdjustLineEntity(lineEntities2[num2], gridSearch1);
                    if (flag2)
                    {
                        flag2 = CheckAndStoreLine2(lineEntities2[num2], gridSearch1, cbType, cGridSearch, cGridSearch2);
                    }
                }
            }
            gridSearch2.RemoveAll();
            for (int num3 = 0; num3 < lineEntities2.Count; num3++)
            {
                gridSearch2.Add(lineEntities2[num3]);
            }
            if (flag2)
            {
                if (cbType == GEO_CB_TYPE.SUBSRC)
                {
                    bag.Append(cGridSearch, needInverse: true);
                }
                else
                {
                    bag.Append(cGridSearch, needInverse: false);
                }
                if (cbType == GEO_CB_TYPE.SUBDST)
                {
                    bag.Append(cGridSearch2, needInverse: true);
                }
                else
                {
                    bag.Append(cGridSearch2, needInverse: false);
                }
            }
            return flag2;
        }

        /// <summary>
        /// Builds one strip polygon for each edge of the chain, from the edge out to distance dist
        /// on one side. The chain is treated as closed: the last point is joined back to the first.
        /// It returns the number of strips, one per point left after removing repeated points.
        /// </summary>
        protected static long MakeChainOutlinePolygon(List<GeoPoint> points, double dist, List<GeoPolygon> polygons, bool extendArg = false)
        {
            polygons.Clear();
            bool extendEnabled = false;
            // Largest angle step, in degrees, used to round the outer side of a turn.
            double num = 22.5;
            List<GeoPoint> list = new List<GeoPoint>();
            Utility.Copy(list, points);
            // Removes points equal to the point before them, including the last point when it
            // equals the first. A zero-length edge would have no direction to offset along.
            for (int num2 = list.Count - 1; num2 >= 0; num2--)
            {
                int num3 = (num2 - 1 + list.Count) % list.Count;
                if (list[num2] == list[num3])
                {
                    list.RemoveAt(num2);
                }
            }
            double num5;
            GeoPoint p = new GeoPoint();
            GeoPoint p2 = new GeoPoint();
            GeoPolygon bound = new GeoPolygon();
            for (int num6 = 0; num6 < list.Count; num6++)
            {
                int index = (num6 - 1 + list.Count) % list.Count;
                int num7 = (num6 + 1) % list.Count;
                int index2 = (num6 + 2) % list.Count;
                double nodeArg = GetNodeArg(list, index);
                num5 = GetNodeArg(list, num6);
                // At an almost straight vertex (turn within 3 degrees), the offset direction is
                // the average of the two edge normals. Neighbouring strips then share the same
                // offset corner and leave no gap or overlap.
                if (Math.Abs(nodeArg) <= 3.0)
                {
                    GeoPoint geoPoint = list[num7] - list[num6];
                    geoPoint.Normalize();
                    geoPoint.Rotate(90.0);
                    GeoPoint geoPoint2 = list[num6] - list[index];
                    geoPoint2.Normalize();
                    geoPoint2.Rotate(90.0);
                    p = (geoPoint + geoPoint2) * 0.5;
                    p.Normalize();
                }
                else
                {
                    p = list[num7] - list[num6];
                    p.Normalize();
                    p.Rotate(90.0);
                }
                if (extendEnabled && extendArg)
                {
                    p.Rotate(10.0);
                }
                bound.RemoveAll();
                // num5 is the turn at the far end of this edge, so it decides how the far side of
                // the strip is closed.
                if (Math.Abs(num5) <= 3.0)
                {
                    GeoPoint geoPoint3 = list[index2] - list[num7];
                    geoPoint3.Normalize();
                    geoPoint3.Rotate(90.0);
                    GeoPoint geoPoint4 = list[num7] - list[num6];
                    geoPoint4.Normalize();
                    geoPoint4.Rotate(90.0);
                    p2 = (geoPoint3 + geoPoint4) * 0.5;
                    p2.Normalize();
                    if (extendEnabled && extendArg)
                    {
                        p2.Rotate(-10.0);
                    }
                    bound.Buffer.Add(new GeoPoint(list[num7]));
                    bound.Buffer.Add(new GeoPoint(list[num6]));
                    bound.Buffer.Add(list[num6] + p * dist);
                    bound.Buffer.Add(list[num7] + p2 * dist);
                }
                else
                {
                    p2 = list[num7] - list[num6];
                    p2.Normalize();
                    p2.Rotate(90.0);
                    // The turn at the far end is on the side where strips overlap, so a straight
                    // end is enough.
                    if (num5 >= 0.0)
                    {
                        if (extendEnabled && extendArg)
                        {
                            p2.Rotate(-10.0);
                        }
                        bound.Buffer.Add(new GeoPoint(list[num7]));
                        bound.Buffer.Add(new GeoPoint(list[num6]));
                        bound.Buffer.Add(list[num6] + p * dist);
                        bound.Buffer.Add(list[num7] + p2 * dist);
                    }
                    else
                    {
                        num5 = ((!extendEnabled) ? (0.0 - num5) : (10.0 - num5));
                        bound.Buffer.Add(new GeoPoint(list[num7]));
                        bound.Buffer.Add(new GeoPoint(list[num6]));
                        bound.Buffer.Add(list[num6] + p * dist);
                        // The far end turns away from the offset side, so the gap to the next
                        // strip is filled with an arc of equal steps. The step count is the turn
                        // divided by 22.5 and rounded half up, with at least 1 step. Example: a
                        // turn of 60 gives 2.67, so 3 steps of 20 degrees and points at 0, 20, 40
                        // and 60 degrees.
                        double num8 = 0.0;
                        double num11 = 0.0;
                        if (Utility.Modf(num5 / num, ref num11) >= 0.5)
                        {
                            num11 += 1.0;
                        }
                        if (num11 == 0.0)
                        {
                            num11 = 1.0;
                        }
                        num8 = num5 / num11;
                        for (int k = 0; k <= num11; k++)
                        {
                            GeoPoint geoPoint5 = new GeoPoint(p2);
                            geoPoint5.Rotate(-(double)k * num8);
                            bound.Buffer.Add(list[num7] + geoPoint5 * dist);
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
        /// for a turn to the left. Example: an edge at 0 degrees followed by one at 90: num2
        /// becomes -270, the difference 270 is reduced to -90, and 90 is returned.
        /// </summary>
        protected static double GetNodeArg(List<GeoPoint> points, int index)
        {
            int index2 = (index + 1) % points.Count;
            int index3 = (index + 2) % points.Count;
            double num = (points[index2] - points[index]).PolarAngle;
            double num2 = (points[index3] - points[index2]).PolarAngle;
            while (num2 > num)
            {
                num2 -= 360.0;
            }
            while (num - num2 >= 360.0)
            {
                num2 += 360.0;
            }
            double num3 = num - num2;
            // The extra 0.01 keeps a reversal of almost exactly 180 degrees from switching sign
            // through rounding.
            if (num3 > 180.01)
            {
                num3 -= 360.0;
            }
            return 0.0 - num3;
        }

        /// <summary>
        /// Merges each polygon into the area in gridSearch by union, one at a time.
        /// </summary>
        protected static bool AppendPolygons(CGridSearch gridSearch, List<GeoPolygon> polygons)
        {
            List<GeoPolygonSet> list = new List<GeoPolygonSet>();
            if (polygons.Count != 0)
            {
                for (int i = 0; i < polygons.Count; i++)
                {
                    list.Add(new GeoPolygonSet(polygons[i]));
                }
            }
            return AppendPolygonSets(gridSearch, list);
        }

        /// <summary>
        /// Unions every set into gridSearch, one after another, and stops after the first failed
        /// union. gridSearch holds the running result.
        /// </summary>
        protected static bool AppendPolygonSets(CGridSearch gridSearch, List<GeoPolygonSet> polygonSets)
        {
            CGridSearch cGridSearch = new CGridSearch();
            cGridSearch.Init(gridSearch.GetBoundary(), gridSearch.GetCellSize());
            bool flag = true;
            for (int i = 0; i < polygonSets.Count; i++)
            {
                if (!flag)
                {
                    break;
                }
                CGridSearch cGridSearch2 = new CGridSearch();
                cGridSearch2.Init(polygonSets[i]);
                // End statuses left over from the last union refer to a different partner outline,
                // so they are reset before each new combine.
                gridSearch.ClearNodeStatus();
                // The combined pieces replace the running area even when Combin reports failure,
                // as long as it produced any lines.
                if ((flag = Combin(gridSearch, cGridSearch2, GEO_CB_TYPE.OR, cGridSearch)) || cGridSearch.GetSize() != 0)
                {
                    gridSearch.CopyFrom(cGridSearch);
                    cGridSearch.RemoveAll();
                }
            }
            return flag;
        }
        #region Public
        /// <summary>
        /// Combines two polygon sets with cbType and returns the rings in polygonSet. Returns
        /// false, with an empty set, when either side has no bound or when the pieces do not close
        /// into rings. The inputs are copied and are not changed.
        /// </summary>
        public static bool CombinePolygonSet(GeoPolygonSet polygonSet1, GeoPolygonSet polygonSet2, out GeoPolygonSet polygonSet, GEO_CB_TYPE cbType)
        {
            polygonSet = new GeoPolygonSet();
            if (polygonSet1.Bounds.Count == 0 || polygonSet2.Bounds.Count == 0)
            {
                return false;
            }
            GeoPolygonSet polygonSet3 = new GeoPolygonSet(polygonSet1);
            GeoPolygonSet polygonSet4 = new GeoPolygonSet(polygonSet2);
            // Both copies are moved by the same amount so that their common centre sits at the
            // origin. This keeps coordinates small during the intersection arithmetic. The result
            // is moved back by the same offset at the end.
            GeoPoint offset = (polygonSet3.Boundary.Center + polygonSet4.Boundary.Center) * 0.5;
            polygonSet3.Offset(offset * -1.0);
            polygonSet4.Offset(offset * -1.0);
            bool flag = false;
            CGridSearch cGridSearch = new CGridSearch();
            CGridSearch cGridSearch2 = new CGridSearch();
            if (cGridSearch.Init(polygonSet3) && cGridSearch2.Init(polygonSet4))
            {
                CGridSearch cGridSearch3 = new CGridSearch();
                GeoBoundary boundary = cGridSearch.GetBoundary();
                boundary.Union(cGridSearch2.GetBoundary());
                // The result index uses the union of both boxes and the mean of both cell sizes,
                // so it can hold the pieces from either side.
                double cellSize = (cGridSearch.GetCellSize() + cGridSearch2.GetCellSize()) / 2.0;
                cGridSearch3.Init(boundary, cellSize);
                if (flag = Combin(cGridSearch, cGridSearch2, cbType, cGridSearch3))
                {
                    if (cGridSearch3.GetSize() != 0 && MakePolygonSet(cGridSearch3, polygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK)
                    {
                        NormalizePolygonSet(polygonSet);
                        polygonSet.Offset(offset);
                    }
                    else
                    {
                        flag = false;
                    }
                }
            }
            return flag;
        }

        public static bool CombinePolygon(GeoPolygon polygon1, GeoPolygon polygon2, out GeoPolygonSet polygonSet, GEO_CB_TYPE cbType)
        {
            GeoPolygonSet polygonSet2 = new GeoPolygonSet(polygon1);
            GeoPolygonSet polygonSet3 = new GeoPolygonSet(polygon2);
            return CombinePolygonSet(polygonSet2, polygonSet3, out polygonSet, cbType);
        }

        /// <summary>
        /// Unions all sets into one. An empty list returns true with an empty set, and a single set
        /// is returned as a copy. The first set is removed from the caller's list.
        /// </summary>
        public static bool UnionPolygonSets(List<GeoPolygonSet> polygonSets, out GeoPolygonSet retPolygonSet)
        {
            retPolygonSet = new GeoPolygonSet();
            bool flag = false;
            if (polygonSets.Count == 0)
            {
                flag = true;
            }
            else if (polygonSets.Count == 1)
            {
                retPolygonSet.CopyFrom(polygonSets[0]);
                flag = true;
            }
            else
            {
                GeoBoundary geoBoundary = new GeoBoundary();
                double num = 0.0;
                // The cell size is the average, over all sets, of each set's mean edge length
                // (perimeter of each ring divided by its point count). Example: a single square
                // with side 10 and 4 points gives 40 / 4 = 10. Sets without edges add nothing but
                // still count in the divisor.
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
                    double num2 = 0.0;
                    if (polygonSets[i].Bounds.Count != 0)
                    {
                        for (int j = 0; j < polygonSets[i].Bounds.Count; j++)
                        {
                            num2 += polygonSets[i].Bounds[j].ConvertToPolyline().Length / (double)polygonSets[i].Bounds[j].Count;
                        }
                    }
                    if (polygonSets[i].Holes.Count != 0)
                    {
                        for (int k = 0; k < polygonSets[i].Holes.Count; k++)
                        {
                            num2 += polygonSets[i].Holes[k].ConvertToPolyline().Length / (double)polygonSets[i].Holes[k].Count;
                        }
                    }
                    if (num2 > 0.0)
                    {
                        num2 /= (double)(polygonSets[i].Bounds.Count + polygonSets[i].Holes.Count);
                        num += num2;
                    }
                }
                num /= (double)polygonSets.Count;
                // A 10 % margin keeps lines on the outer edge of the combined box inside the grid.
                geoBoundary.Scale(1.1);
                CGridSearch cGridSearch = new CGridSearch();
                cGridSearch.Init(geoBoundary, num);
                cGridSearch.Append(polygonSets[0], false);
                polygonSets.RemoveAt(0);
                if ((flag = AppendPolygonSets(cGridSearch, polygonSets)) && cGridSearch.GetSize() != 0)
                {
                    flag = (MakePolygonSet(cGridSearch, retPolygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK);
                }
            }
            return flag;
        }

        public static bool UnionPolygons(List<GeoPolygon> polygons, out GeoPolygonSet retPolygonSet)
        {
            List<GeoPolygonSet> list = new List<GeoPolygonSet>();
            if (polygons.Count != 0)
            {
                for (int i = 0; i < polygons.Count; i++)
                {
                    list.Add(new GeoPolygonSet(polygons[i]));
                }
            }
            return UnionPolygonSets(list, out retPolygonSet);
        }

        /// <summary>
        /// Approximates a circle of radius dist with 16 points, at angles from 360 down to 22.5
        /// degrees in steps of 22.5, listed in falling angle order. Always returns true.
        /// </summary>
        public static bool MakeBuffer(GeoPoint p, double dist, out GeoPolygonSet polygonSet)
        {
            polygonSet = new GeoPolygonSet();
            List<GeoPoint> list = new List<GeoPoint>();
            double num = 360.0;
            while (num > 0.0)
            {
                list.Add(new GeoPoint(p.x + dist * Math.Cos(Utility.DEG_to_RAD(num)), p.y + dist * Math.Sin(Utility.DEG_to_RAD(num))));
                num -= 22.5;
            }
            polygonSet.Bounds.Add(new GeoPolygon(list));
            return true;
        }

        public static bool MakeBuffer(GeoLine line, double dist, out GeoPolygonSet polygonSet)
        {
            polygonSet = new GeoPolygonSet();
            // A line no longer than dist / 100 is buffered as a point at its centre, because its
            // strips would be too thin to combine reliably.
            if (line.Length <= dist / 100.0)
            {
                return MakeBuffer(line.Boundary.Center, dist, out polygonSet);
            }
            List<GeoPoint> list = new List<GeoPoint>();
            list.Add(new GeoPoint(line.From));
            list.Add(new GeoPoint(line.To));
            List<GeoPolygon> list2 = new List<GeoPolygon>();
            // Two points form a closed chain of two edges, there and back, so the strips cover
            // both sides of the line.
            MakeChainOutlinePolygon(list, dist, list2, extendArg: true);
            GeoBoundary boundary = line.Boundary;
            if (boundary.west == boundary.east)
            {
                boundary.west -= 0.001;
            }
            if (boundary.south == boundary.north)
            {
                boundary.south -= 0.001;
            }
            // The grid box covers the buffer reach, plus a 10 % margin.
            boundary.Inflate(dist, dist);
            boundary.Scale(1.1);
            CGridSearch cGridSearch = new CGridSearch();
            double cellSize = dist;
            // The cell size is dist, but at least one fiftieth of the longer side of the box,
            // which limits the grid to about 50 cells across. Example: a box 1000 wide with dist 5
            // gives cells of 20.
            double num = ((!(boundary.Width > boundary.Height)) ? boundary.Height : boundary.Width) / 50.0;
            if (num > cellSize)
            {
                cellSize = num;
            }
            // The point tolerance is dist / 1000000, but never below 0.00001. Example: dist 50
            // gives 0.00005, while dist 1 is raised to 0.00001. It is set for the calling thread
            // and cleared again before returning.
            double num2 = dist / 1000000.0;
            if (num2 < 1E-05)
            {
                num2 = 1E-05;
            }
            Utility.ThreadErrorRange = num2;
            cGridSearch.Init(boundary, cellSize);
            cGridSearch.Append(list2[0], false);
            list2.RemoveAt(0);
            bool result = false;
            if ((result = AppendPolygons(cGridSearch, list2)) && cGridSearch.GetSize() != 0)
            {
                result = MakePolygonSet(cGridSearch, polygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK;
            }
            Utility.ClearThreadErrorRange();
            return result;
        }

        /// <summary>
        /// Buffers a polyline. With twoFace, the points from the second last back to the second are
        /// appended, so the chain runs out and back and gets strips on both sides. Without it, the
        /// chain is closed from the last point back to the first. The input polyline is copied and
        /// not changed.
        /// </summary>
        public static bool MakeBuffer(GeoPolyline polyline, double dist, out GeoPolygonSet polygonSet, bool twoFace)
        {
            polygonSet = new GeoPolygonSet();
            GeoPolyline geoPolyline = new GeoPolyline(polyline);
            // Simplifying with dist / 100 removes detail far below the buffer width, which would
            // otherwise only add tiny strips.
            geoPolyline.Simplify(dist / 100.0, (List<GeoPolyline>)null);
            if (geoPolyline.Length <= dist / 100.0)
            {
                return MakeBuffer(geoPolyline.Boundary.Center, dist, out polygonSet);
            }
            List<GeoPoint> list = new List<GeoPoint>();
            for (int i = 0; i < geoPolyline.Count; i++)
            {
                list.Add(new GeoPoint(geoPolyline[i]));
            }
            if (twoFace && geoPolyline.Count > 2)
            {
                for (int num = geoPolyline.Count - 2; num > 0; num--)
                {
                    list.Add(new GeoPoint(geoPolyline[num]));
                }
            }
            List<GeoPolygon> list2 = new List<GeoPolygon>();
            MakeChainOutlinePolygon(list, dist, list2, extendArg: true);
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
            // The cell size gives about two cells for each polyline point over the box area.
            // Example: a 100 x 50 box with 10 points gives sqrt(5000 / 20), about 15.8.
            double num2 = geoPolyline.Count * 2;
            double cellSize = Math.Sqrt(boundary.Width * boundary.Height / num2);
            double num3 = dist / 1000000.0;
            if (num3 < 1E-05)
            {
                num3 = 1E-05;
            }
            Utility.ThreadErrorRange = num3;
            CGridSearch cGridSearch = new CGridSearch();
            cGridSearch.Init(boundary, cellSize);
            cGridSearch.Append(list2[0], false);
            list2.RemoveAt(0);
            bool result = false;
            if ((result = AppendPolygons(cGridSearch, list2)) && cGridSearch.GetSize() != 0)
            {
                result = MakePolygonSet(cGridSearch, polygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK;
            }
            Utility.ClearThreadErrorRange();
            return result;
        }

        /// <summary>
        /// Buffers a polygon. The index starts with the polygon itself and then ORs in the edge
        /// strips, so the result covers the polygon's interior as well as the band around it. A
        /// polygon whose box is at most dist / 100 in both directions is buffered as a point.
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
            List<GeoPoint> list = new List<GeoPoint>();
            for (int i = 0; i < geoPolygon.Count; i++)
            {
                list.Add(geoPolygon[i]);
            }
            List<GeoPolygon> list2 = new List<GeoPolygon>();
            MakeChainOutlinePolygon(list, dist, list2);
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
            CGridSearch cGridSearch2 = new CGridSearch();
            double cellSize = dist;
            double num = ((!(boundary.Width > boundary.Height)) ? boundary.Height : boundary.Width) / 50.0;
            if (num > cellSize)
            {
                cellSize = num;
            }
            double num2 = dist / 1000000.0;
            if (num2 < 1E-05)
            {
                num2 = 1E-05;
            }
            Utility.ThreadErrorRange = num2;
            cGridSearch2.Init(boundary, cellSize);
            cGridSearch2.Append(geoPolygon, false);
            bool result = false;
            if ((result = AppendPolygons(cGridSearch2, list2)) && cGridSearch2.GetSize() != 0)
            {
                result = MakePolygonSet(cGridSearch2, polygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK;
            }
            Utility.ClearThreadErrorRange();
            return result;
        }

        /// <summary>
        /// Buffers every ring of the set and unions the strips with the set itself. The input set
        /// is copied and not changed, and rings left empty after simplifying are skipped.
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
            List<GeoPolygon> list = new List<GeoPolygon>();
            if (geoPolygonSet.Bounds.Count != 0)
            {
                for (int k = 0; k < geoPolygonSet.Bounds.Count; k++)
                {
                    if (geoPolygonSet.Bounds[k].Count != 0)
                    {
                        List<GeoPoint> list2 = new List<GeoPoint>();
                        for (int l = 0; l < geoPolygonSet.Bounds[k].Count; l++)
                        {
                            list2.Add(geoPolygonSet.Bounds[k][l]);
                        }
                        List<GeoPolygon> polygons = new List<GeoPolygon>();
                        MakeChainOutlinePolygon(list2, dist, polygons);
                        Utility.Append(list, polygons);
                    }
                }
            }
            if (geoPolygonSet.Holes.Count != 0)
            {
                for (int m = 0; m < geoPolygonSet.Holes.Count; m++)
                {
                    if (geoPolygonSet.Holes[m].Count != 0)
                    {
                        List<GeoPoint> list3 = new List<GeoPoint>();
                        // Hole points are taken in reverse order, so the strips of a hole are
                        // built on the opposite side of its points from the strips of a bound.
                        for (int num = geoPolygonSet.Holes[m].Count - 1; num >= 0; num--)
                        {
                            list3.Add(geoPolygonSet.Holes[m][num]);
                        }
                        List<GeoPolygon> polygons2 = new List<GeoPolygon>();
                        MakeChainOutlinePolygon(list3, dist, polygons2);
                        Utility.Append(list, polygons2);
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
            CGridSearch cGridSearch = new CGridSearch();
            double cellSize = dist;
            double num2 = ((!(boundary.Width > boundary.Height)) ? boundary.Height : boundary.Width) / 50.0;
            if (num2 > cellSize)
            {
                cellSize = num2;
            }
            double num3 = dist / 1000000.0;
            if (num3 < 1E-05)
            {
                num3 = 1E-05;
            }
            Utility.ThreadErrorRange = num3;
            cGridSearch.Init(boundary, cellSize);
            cGridSearch.Append(geoPolygonSet, false);
            bool result = false;
            if ((result = AppendPolygons(cGridSearch, list)) && cGridSearch.GetSize() != 0)
            {
                result = MakePolygonSet(cGridSearch, retPolygonSet, needRemove: true) == CONNECT_RESULT.CONNECT_OK;
            }
            Utility.ClearThreadErrorRange();
            return result;
        }
        #endregion
        protected enum CONNECT_RESULT
        {
            CONNECT_OK,
            CONNECT_MANY_BRANCH,
            CONNECT_NO_BRANCH,
            CONNECT_ERR
        }
    }
}
