using System;
using System.Collections.Generic;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// Represents a multi-segment line.
    /// </summary>
    public class GeoPolyline : Geo
    {
        /// <summary>
        /// Storage for points.
        /// </summary>
        public List<GeoPoint> Buffer = new List<GeoPoint>();

        /// <summary>
        /// Indexer
        /// </summary>
        /// <param name="index">The index that varies from 0 to Count - 1.</param>
        /// <returns>
        /// GeoPoint at the index
        /// </returns>
        public GeoPoint this[int index]
        {
            // This returns the stored point object itself, so changing its fields changes this
            // polyline.
            get { return Buffer[index]; }
            set { Buffer[index] = value; }
        }

        /// <summary>
        /// Creates without a point.
        /// </summary>
        public GeoPolyline()
        {
        }

        /// <summary>
        /// Copy constructor
        /// </summary>
        /// <param name="polyline">the polyline to copy from</param>
        public GeoPolyline(GeoPolyline polyline)
        {
            CopyFrom(polyline);
        }

        /// <summary>
        /// Conversion constructor
        /// </summary>
        /// <param name="line">the line to convert</param>
        public GeoPolyline(GeoLine line)
        {
            // The endpoints are copied, so the new polyline does not share points with the line.
            Buffer.Add(new GeoPoint(line.From));
            Buffer.Add(new GeoPoint(line.To));
        }

        /// <summary>
        /// Creates from a list of points
        /// </summary>
        /// <param name="buffer">the list of points</param>
        public GeoPolyline(List<GeoPoint> buffer)
        {
            SetGeoData(buffer);
        }

        /// <summary>
        /// Gets the type of geometry class.
        /// </summary>
        public override GEO_TYPE Type
        {
            get { return GEO_TYPE.POLYLINE; }
        }

        /// <summary>
        /// Gets the number of the points in this polyline.
        /// </summary>
        public int Count
        {
            get { return Buffer.Count; }
        }

        /// <summary>
        /// Gets length of the polyline.
        /// </summary>
        public double Length
        {
            get
            {
                double len = 0;
                // A polyline with zero or one point has length 0.
                if (Buffer.Count > 1)
                {
                    for (int i = 0; i < Buffer.Count - 1; i++)
                    {
                        len += Buffer[i].Distance(Buffer[i + 1]);
                    }
                }
                return len;
            }
        }

        /// <summary>
        /// Gets boundary of this polyline. 
        /// Values of GeoBoundary.west, GeoBoundary.east,(GeoBoundary.south, GeoBoundary.north)
        /// are smallest, largest values of the X, Y components of points in the polyline.
        /// Altitude's (GeoBoundary.minUpAlt, GeoBoundary.maxUpAlt) have not been assigned values yet.
        /// </summary>
        public GeoBoundary Boundary
        {
            get
            {
                // An empty polyline returns a newly constructed GeoBoundary with no fields set
                // here.
                GeoBoundary boundary = new GeoBoundary();
                for (int i = 0; i < Buffer.Count; ++i)
                {
                    if (i == 0)
                    {
                        boundary.west = boundary.east = Buffer[i].x;
                        boundary.north = boundary.south = Buffer[i].y;
                    }
                    else
                    {
                        if (Buffer[i].x < boundary.west) boundary.west = Buffer[i].x;
                        if (Buffer[i].y < boundary.south) boundary.south = Buffer[i].y;
                        if (Buffer[i].x > boundary.east) boundary.east = Buffer[i].x;
                        if (Buffer[i].y > boundary.north) boundary.north = Buffer[i].y;
                    }
                }
                return boundary;
            }
        }

        /// <summary>
        /// Copies polyline to this polyline.
        /// </summary>
        /// <param name="polyline">the polyline to copy from</param>
        public void CopyFrom(GeoPolyline polyline)
        {
            // The points are rebuilt as new GeoPoint objects, so later edits to either polyline do
            // not affect the other.
            Buffer.Clear();
            if (polyline.Count > 0)
            {
                for (int i = 0; i < polyline.Count; ++i)
                {
                    Buffer.Add(new GeoPoint(polyline[i]));
                }
            }
        }

        /// <summary>
        /// Gets the shortest distance between points of this polyline to a point.
        /// </summary>
        /// <param name="p">the point</param>
        /// <returns>the shortest distance</returns>
        public double Distance(GeoPoint p)
        {
            GeoPoint ret = new GeoPoint();
            return GetNearPoint(p, ret);
        }

        /// <summary>
        /// Gets the shortest distance between all segments of this polyline to a line.
        /// </summary>
        /// <param name="line">the line</param>
        /// <returns>the shortest distance</returns>
        public double Distance(GeoLine line)
        {
            // The line is measured as a two-point polyline, so the rules of the polyline overload
            // apply.
            return Distance(new GeoPolyline(line));
        }

        /// <summary>
        /// Gets the shortest distance between all segments of this polyline to another polyline.
        /// </summary>
        /// <param name="polyline">the polyline</param>
        /// <returns>the shortest distance</returns>
        public double Distance(GeoPolyline polyline)
        {
            int i, j;
            GeoLine line1 = new GeoLine();
            GeoLine line2 = new GeoLine();
            // The value -1 marks "no pair yet". It is also returned when either polyline has fewer
            // than two points.
            double mn = -1;
            double varTmp;
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                line1.From.CopyFrom(Buffer[i]);
                line1.To.CopyFrom(Buffer[i + 1]);
                for (j = 0; j < polyline.Buffer.Count - 1; j++)
                {
                    line2.From.CopyFrom(polyline.Buffer[j]);
                    line2.To.CopyFrom(polyline.Buffer[j + 1]);
                    varTmp = line1.Distance(line2);
                    if (mn == -1 || varTmp < mn) mn = varTmp;
                    // A zero distance cannot be beaten, so the remaining pairs are skipped.
                    if (mn == 0) return 0;
                }
            }
            return mn;
        }

        /// <summary>
        /// Gets the shortest distance between all segments of this polyline to a polygon.
        /// </summary>
        /// <param name="polygon">the polygon</param>
        /// <returns>the shortest distance</returns>
        public double Distance(GeoPolygon polygon)
        {
            int i;
            GeoLine line = new GeoLine();
            double varTmp;
            // The value -1 is returned when this polyline has fewer than two points.
            double mn = -1;
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                line.From.CopyFrom(Buffer[i]);
                line.To.CopyFrom(Buffer[i + 1]);
                varTmp = line.Distance(polygon);
                if (mn == -1 || varTmp < mn) mn = varTmp;
                if (mn == 0) break;
            }
            return mn;
        }

        /// <summary>
        /// Gets the shortest distance between all segments of this polyline to a polygon set.
        /// </summary>
        /// <param name="polygonSet">the polygon set</param>
        /// <returns>the shortest distance</returns>
        public double Distance(GeoPolygonSet polygonSet)
        {
            return polygonSet.Distance(this);
        }

        /// <summary>
        /// Gets the nearest point from this polyline to a reference point.
        /// </summary>
        /// <param name="p">the reference point</param>
        /// <param name="ret">the nearest point from this polyline to the reference point</param>
        /// <returns>the shortest distance</returns>
        public double GetNearPoint(GeoPoint p, GeoPoint ret)
        {
            GeoLine line = new GeoLine();
            int i;
            GeoPoint point = new GeoPoint();
            // With fewer than two points the loop never runs. The result is 0, and ret is not
            // touched.
            double mn = 0;
            double varTmp;
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                line.From.CopyFrom(Buffer[i]);
                line.To.CopyFrom(Buffer[i + 1]);
                varTmp = line.GetNearPoint(p, point);
                // The first segment seeds the minimum, so no sentinel value is needed.
                if (i == 0 || varTmp < mn)
                {
                    mn = varTmp;
                    ret.CopyFrom(point);
                }
                // A zero distance cannot be improved on, so the search stops.
                if (varTmp == 0) break;
            }
            return mn;
        }

        /// <summary>
        /// Finds all intersection points of this polyline and a polyline.
        /// </summary>
        /// <param name="polyline">the polyline</param>
        /// <param name="buffer">the intersection points</param>
        /// <returns>the number of intersection points</returns>
        public int Intersect(GeoPolyline polyline, List<GeoPoint> buffer)
        {
            buffer.Clear();
            int i, j;
            GeoLine line1 = new GeoLine();
            GeoLine line2 = new GeoLine();
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                line1.From.CopyFrom(Buffer[i]);
                line1.To.CopyFrom(Buffer[i + 1]);
                for (j = 0; j < polyline.Buffer.Count - 1; j++)
                {
                    line2.From.CopyFrom(polyline.Buffer[j]);
                    line2.To.CopyFrom(polyline.Buffer[j + 1]);
                    GeoPoint intPoint = new GeoPoint();
                    if (line1.IsIntersect(line2, true, intPoint) == true)
                        if (intPoint != line1.To && intPoint != line2.To)
                            buffer.Add(intPoint);
                }
            }
            return buffer.Count;
        }

        /// <summary>
        /// Checks if this polyline intersects a polyline.
        /// </summary>
        /// <param name="polyline">the polyline</param>
        /// <param name="slice">set true to count in just crossing, false to count in contacting</param>
        /// <returns>true, if intersects</returns>
        public bool IsIntersect(GeoPolyline polyline, bool slice = true)
        {
            int i, j;
            GeoLine line1 = new GeoLine();
            GeoLine line2 = new GeoLine();
            GeoPoint retPoint = new GeoPoint();
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                line1.From.CopyFrom(Buffer[i]);
                line1.To.CopyFrom(Buffer[i + 1]);
                for (j = 0; j < polyline.Buffer.Count - 1; j++)
                {
                    line2.From.CopyFrom(polyline.Buffer[j]);
                    line2.To.CopyFrom(polyline.Buffer[j + 1]);
                    if (line1.IsIntersect(line2, slice, retPoint) == true)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if this polyline intersects a polygon.
        /// </summary>
        /// <param name="polygon">the polygon</param>
        /// <param name="slice">set true to count in just crossing, false to count in contacting</param>
        /// <returns>true, if intersects</returns>
        public bool IsIntersect(GeoPolygon polygon, bool slice = true)
        {
            return polygon.IsIntersect(this, slice);
        }

        /// <summary>
        /// Checks if this polyline intersects a polygon set.
        /// </summary>
        /// <param name="polygonSet">the polygon set</param>
        /// <param name="slice">set true to count in just crossing, false to count in contacting</param>
        /// <returns>true, if intersects</returns>
        public bool IsIntersect(GeoPolygonSet polygonSet, bool slice = true)
        {
            return polygonSet.IsIntersect(this, slice);
        }

        /// <summary>
        /// Applies a translation to this polyline.
        /// </summary>
        /// <param name="p">the displacement to move from original position</param>
        public void Offset(GeoPoint p)
        {
            for (int i = 0; i < Buffer.Count; i++)
            {
                // Only x and y move. Other coordinate values stay as they are.
                Buffer[i].x += p.x;
                Buffer[i].y += p.y;
            }
        }

        /// <summary>
        /// Applies an internal process to make this polyline as a center line to
        /// evolute it into a polygon set by distance.
        /// </summary>
        /// <param name="distance">the polyline extended distance of buffer region</param>
        /// <param name="polygonSet">the result polygon set</param>
        /// <param name="twoSide">true to reserve buffer regions of both sides, false for just the left side</param>
        /// <returns>true if it completes successfully</returns>
        public bool MakeBuffer(double distance, out GeoPolygonSet polygonSet, bool twoSide = true)
        {
            bool ret = false;
            GeoPolyline temp = new GeoPolyline(this);
            GeoPoint ctr = temp.Boundary.Center;
            // The engine works on a copy moved so the centre of its bounds sits at the origin. For
            // example, with a bounds centre of (100, 50), every point is shifted by (-100, -50),
            // and this polyline itself is left unchanged.
            temp.Offset(ctr * -1);
            if (CGeoCombineEngine.MakeBuffer(temp, distance, out polygonSet, twoSide) == true) ret = true;
            // The result is shifted back by the same centre so the zones land in the original
            // coordinates. This runs even when the engine reports failure.
            polygonSet.Offset(ctr);
            return ret;
        }

        /// <summary>
        /// Applies an internal process to reduce points of this polyline by tolerance.
        /// </summary>
        /// <param name="maxErr">the maximum error tolerance</param>
        /// <param name="dontCutPolylines">polylines will be intersected with this polyline to cut into several sub-polylines, set this as null if you don't care</param>
        /// <returns>the number of points in this polyline</returns>
        public int Simplify(double maxErr, List<GeoPolyline> dontCutPolylines = null)
        {
            // Cutting against the given polylines is enabled only when a list is passed.
            CSimplifyEngine.Simplify(this, maxErr, (dontCutPolylines != null) ? true : false, dontCutPolylines);
            return Buffer.Count;
        }

        /// <summary>
        /// Applies an internal process to reduce points of this polyline by count.
        /// </summary>
        /// <param name="count">the number of points of this polyline after processing</param>
        /// <param name="delta">not used</param>
        /// <param name="dontCutPolylines">polylines will be intersected with this polyline to cut into several sub-polylines, set this as null if you don't care</param>
        /// <returns>the number of points in this polyline</returns>
        public int Simplify(long count, double delta = 0.1, List<GeoPolyline> dontCutPolylines = null)
        {
            // Nothing is done when the requested count is not below the current count. The delta
            // parameter is never read.
            if (count >= Buffer.Count) return Buffer.Count;
            CSimplifyEngine.Simplify(this, 0, (dontCutPolylines != null) ? true : false, dontCutPolylines, count);
            return Buffer.Count;
        }

        /// <summary>
        /// Splits this polyline by a line
        /// </summary>
        /// <param name="line">the line</param>
        /// <param name="buffer">the results</param>
        /// <returns>false if failed</returns>
        public bool SplitBy(GeoLine line, List<GeoPolyline> buffer)
        {
            // Any earlier contents of buffer are discarded.
            buffer.Clear();
            GeoPolyline tmpPly = new GeoPolyline(line);
            SplitBy(tmpPly, buffer);
            return (buffer.Count == 0) ? false : true;
        }

        /// <summary>
        /// Splits this polyline by another polyline
        /// </summary>
        /// <param name="line">the polyline</param>
        /// <param name="retBuffer">the results</param>
        /// <returns>false if failed</returns>
        public bool SplitBy(GeoPolyline line, List<GeoPolyline> retBuffer)
        {
            retBuffer.Clear();
            List<GeoPoint> Buf1 = new List<GeoPoint>();
            List<GeoPoint> Buf2 = new List<GeoPoint>();

            if (Buffer.Count > 1)
            {
                GeoLine segment = new GeoLine();
                GeoLine cutter = new GeoLine();
                GeoPoint p = new GeoPoint();
                for (int i = 0; i < Buffer.Count - 1; i++)
                {
                    Buf2.Clear();
                    // Points are held by reference here. The GeoPolyline constructor copies them
                    // when a piece is built.
                    Buf1.Add(Buffer[i]);
                    // These are the stored point objects, not copies.
                    segment.From = Buffer[i];
                    segment.To = Buffer[i + 1];
                    if (line.Buffer.Count > 1)
                        for (int j = 0; j < line.Buffer.Count - 1; j++)
                        {
                            cutter.From = line.Buffer[j];
                            cutter.To = line.Buffer[j + 1];

                            if (segment.IsIntersect(cutter, true, p))
                            {
                                Buf2.Add(new GeoPoint(p));
                            }
                        }
                    if (Buf2.Count > 0)
                    {
                        if (Buf2.Count > 1)
                            for (int j = 0; j < Buf2.Count - 1; j++)
                            {
                                // This orders the crossings on one segment by their distance from
                                // the segment start, so pieces come out in travel order. For a
                                // segment from (0,0) to (10,0) crossed at x = 7 and x = 3, the
                                // pieces end at 3 and then at 7.
                                for (int k = j + 1; k < Buf2.Count; k++)
                                    if (Buffer[i].Distance(Buf2[j]) > Buffer[i].Distance(Buf2[k]))
                                    {
                                        GeoPoint tmp = Buf2[j];
                                        Buf2[j] = Buf2[k];
                                        Buf2[k] = tmp;
                                    }
                            }
                        // Each crossing closes the current piece and also starts the next one, so
                        // neighbouring pieces share that point.
                        for (int j = 0; j < Buf2.Count; j++)
                        {
                            Buf1.Add(new GeoPoint(Buf2[j]));
                            retBuffer.Add(new GeoPolyline(Buf1));
                            Buf1.Clear();
                            Buf1.Add(new GeoPoint(Buf2[j]));
                        }
                    }
                }
            }
            // Buf1 holds the points after the last crossing. The final vertex closes the last
            // piece, which is the whole line when nothing crossed. With fewer than two points Buf1
            // stays empty and no piece is produced.
            if (Buf1.Count > 0)
            {
                Buf1.Add(new GeoPoint(Buffer[Buffer.Count - 1]));
                retBuffer.Add(new GeoPolyline(Buf1));
            }
            return (retBuffer.Count == 0) ? false : true;
        }

        /// <summary>
        /// Splits this polyline by a polygon
        /// </summary>
        /// <param name="polygon">the polygon</param>
        /// <param name="inside">the results with inside parts</param>
        /// <param name="outside">the results with outside parts</param>
        /// <returns>false if failed</returns>
        public bool SplitBy(GeoPolygon polygon, List<GeoPolyline> inside, List<GeoPolyline> outside)
        {
            inside.Clear();
            outside.Clear();
            GeoPolyline bndry = polygon.ConvertToPolyline();
            List<GeoPolyline> retBuffer = new List<GeoPolyline>();
            // With two or more points, SplitBy always yields at least one piece, so the else
            // branch is reached only with zero or one point.
            if (SplitBy(bndry, retBuffer))
            {
                for (int i = 0; i < retBuffer.Count; i++)
                {
                    if (retBuffer[i].Count > 1)
                    {
                        // A piece is classed by the midpoint of its first segment that is not on
                        // the polygon boundary. A piece whose every midpoint lies on the boundary
                        // goes into neither list.
                        for (int j = 0; j < retBuffer[i].Count - 1; j++)
                        {
                            bool onBndry = false;
                            if (polygon.PtInPolygon((retBuffer[i][j] + retBuffer[i][j + 1]) * 0.5, ref onBndry) == true)
                            {
                                if (onBndry == false)
                                {
                                    inside.Add(new GeoPolyline(retBuffer[i]));
                                    break;
                                }
                            }
                            else
                            {
                                outside.Add(new GeoPolyline(retBuffer[i]));
                                break;
                            }
                        }
                    }
                }
            }
            else
            {
                // A single point has no segments, so inlies stays false and the point always goes
                // to outside. An empty polyline goes to neither list.
                if (Buffer.Count > 0)
                {
                    bool inlies = false;
                    for (int i = 0; i < Buffer.Count - 1; i++)
                    {
                        GeoPoint m = (Buffer[i] + Buffer[i + 1]) * 0.5;
                        bool onBndry = false;
                        if (polygon.PtInPolygon(m, ref onBndry) == true)
                            if (onBndry == false)
                            {
                                inlies = true;
                                break;
                            }
                    }
                    if (inlies) inside.Add(new GeoPolyline(this));
                    else outside.Add(new GeoPolyline(this));
                }
            }
            return (inside.Count + outside.Count) > 0 ? true : false;
        }

        /// <summary>
        /// Obtains a point along the polyline by a distance
        /// </summary>
        /// <param name="distance">the specific distance from the start</param>
        /// <param name="p">the output point</param>
        /// <returns>false if the polyline is shorter than specified distance</returns>
        public bool GetPointByDistance1(double distance, GeoPoint p)
        {
            // A distance of zero or less gives the first point. An empty polyline throws here.
            if (distance <= 0)
            {
                p.CopyFrom(Buffer[0]);
                return true;
            }
            double len = 0, varTmp;
            // The loop stops once the accumulated length reaches the distance.
            for (int i = 0; len < distance && i < Buffer.Count - 1; i++)
            {
                varTmp = Buffer[i].Distance(Buffer[i + 1]);
                // This interpolates inside the segment that passes the distance. For a segment
                // from (0,0) to (10,0) with len = 0 and distance 4, ld is 4 and p becomes (4,0).
                // An exact hit on a vertex takes the vertex itself.
                if (len + varTmp > distance)
                {
                    double x = Buffer[i + 1].x - Buffer[i].x, y = Buffer[i + 1].y - Buffer[i].y, ld = distance - len;
                    p.CopyFrom(Buffer[i]);
                    p.x += x * ld / varTmp;
                    p.y += y * ld / varTmp;
                }
                else
                {
                    p.CopyFrom(Buffer[i + 1]);
                }
                len += varTmp;
            }
            // When the distance exceeds the total length, p is left at the last point and the
            // result is false.
            return (len >= distance);
        }


        /// <summary>
        /// Obtains a point on the polyline by its straight-line distance from the start point
        /// </summary>
        /// <param name="distance">the specific straight-line distance from the start</param>
        /// <param name="p">the output point</param>
        /// <returns>false if no segment reaches the specified distance</returns>
        public bool GetPointByDistance2(double distance, GeoPoint p)
        {
            for (int i = 0; i < Buffer.Count - 1; i++)
            {
                // The product is zero or negative only when the straight-line distance from the
                // start point reaches or passes the target across this segment. The first such
                // segment is used.
                if ((Buffer[0].Distance(Buffer[i]) - distance) * (Buffer[0].Distance(Buffer[i + 1]) - distance) <= 0)
                {
                    p.CopyFrom(Buffer[i]);
                    double x = Buffer[i + 1].x - Buffer[i].x, y = Buffer[i + 1].y - Buffer[i].y;
                    // Interpolation runs on straight-line distance from the start, not along the
                    // segment. For a start of (0,0), a segment from (3,4) to (6,8) and a distance
                    // of 7.5: ld is 2.5, ed is 5 and p is (4.5,6).
                    double ed = Buffer[0].Distance(Buffer[i + 1]) - Buffer[0].Distance(Buffer[i]);
                    double ld = distance - Buffer[0].Distance(Buffer[i]);
                    p.x += ld * x / ed;
                    p.y += ld * y / ed;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mids this polyline by two points obtained by distances from the start point.
        /// </summary>
        /// <param name="distance1">① distance from start to point1 </param>
        /// <param name="distance2">② distance from start to point2</param>
        /// <returns>false if failed</returns>
        public bool MidByDistance1(double distance1, double distance2)
        {
            GeoPoint p1 = new GeoPoint(), p2 = new GeoPoint();
            if (GetPointByDistance1(distance1, p1) == false || GetPointByDistance1(distance2, p2) == false) return false;
            int i;
            GeoLine ln = new GeoLine();
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                ln.From.CopyFrom(Buffer[i]);
                ln.To.CopyFrom(Buffer[i + 1]);
                // p1 is inserted into the first segment that contains it, before p2 is placed.
                // This keeps both points present as vertices for the trimming loop below.
                if (ln.PtInsideLine(p1) == true)
                {
                    Buffer.Insert(i + 1, new GeoPoint(p1));
                    break;
                }
            }
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                ln.From.CopyFrom(Buffer[i]);
                ln.To.CopyFrom(Buffer[i + 1]);
                if (ln.PtInsideLine(p2) == true)
                {
                    Buffer.Insert(i + 1, new GeoPoint(p2));
                    break;
                }
            }

            List<GeoPoint> Buf = new List<GeoPoint>();
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                // The kept run starts at the first vertex equal to p1 and runs up to, but not
                // including, the first later vertex equal to p2. p2 is then added to close the
                // run.
                if (Buffer[i] == p1)
                {
                    while (i < Buffer.Count && Buffer[i] != p2)
                    {
                        Buf.Add(new GeoPoint(Buffer[i]));
                        ++i;
                    }
                    Buf.Add(new GeoPoint(p2));
                    Utility.Copy(Buffer, Buf);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mids this polyline by two points obtained by straight-line distances from the start point.
        /// </summary>
        /// <param name="distance1">① straight-line distance from start to point1</param>
        /// <param name="distance2">② straight-line distance from start to point2</param>
        /// <returns>false if failed</returns>
        public bool MidByDistance2(double distance1, double distance2)
        {
            GeoPoint p1 = new GeoPoint(), p2 = new GeoPoint();
            if (GetPointByDistance2(distance1, p1) == false || GetPointByDistance2(distance2, p2) == false) return false;
            int i;
            GeoLine ln = new GeoLine();
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                ln.From.CopyFrom(Buffer[i]);
                ln.To.CopyFrom(Buffer[i + 1]);
                // This follows the same insert-then-trim order as MidByDistance1, using
                // straight-line positions instead.
                if (ln.PtInsideLine(p1) == true)
                {
                    Buffer.Insert(i + 1, new GeoPoint(p1));
                    break;
                }
            }
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                ln.From.CopyFrom(Buffer[i]);
                ln.To.CopyFrom(Buffer[i + 1]);
                if (ln.PtInsideLine(p2) == true)
                {
                    Buffer.Insert(i + 1, new GeoPoint(p2));
                    break;
                }
            }

            List<GeoPoint> Buf = new List<GeoPoint>();
            for (i = 0; i < Buffer.Count - 1; i++)
            {
                // The kept run starts at the first vertex equal to p1 and ends with p2, as in
                // MidByDistance1.
                if (Buffer[i] == p1)
                {
                    while (i < Buffer.Count && Buffer[i] != p2)
                    {
                        Buf.Add(new GeoPoint(Buffer[i]));
                        ++i;
                    }
                    Buf.Add(new GeoPoint(p2));
                    Utility.Copy(Buffer, Buf);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Applies an internal process to inverses the sequence of points in this polyline.
        /// </summary>
        public void Inverse()
        {
            List<GeoPoint> Buf = new List<GeoPoint>();
            for (int i = Buffer.Count - 1; i >= 0; --i)
            {
                // The points are copied in reverse order into a new list before being put back, so
                // the stored objects are replaced.
                Buf.Add(new GeoPoint(Buffer[i]));
            }
            Utility.Copy(Buffer, Buf);
        }

        /// <summary>
        /// Inserts a point to this polyline
        /// </summary>
        /// <param name="p">the point</param>
        /// <returns>false if failed</returns>
        public bool InsertPoint(GeoPoint p)
        {
            bool ret = false;
            if (Buffer.Count > 1)
            {
                int i;
                GeoLine line = new GeoLine();
                for (i = 0; i < Buffer.Count - 1; i++)
                {
                    line.From.CopyFrom(Buffer[i]);
                    line.To.CopyFrom(Buffer[i + 1]);
                    if (line.PtInsideLine(p))
                    {
                        // When p matches an end of the segment, that vertex is overwritten rather
                        // than duplicated, so the point count is unchanged. Only the first segment
                        // containing p is affected, and a polyline with fewer than two points
                        // never changes.
                        if (p == line.From) Buffer[i].CopyFrom(p);
                        else if (p == line.To) Buffer[i + 1].CopyFrom(p);
                        else Buffer.Insert(i + 1, new GeoPoint(p));
                        ret = true;
                        break;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Removes all points in this polyline.
        /// </summary>
        public void RemoveAll()
        {
            Buffer.Clear();
        }

        /// <summary>
        /// Joins another polyline.
        /// </summary>
        /// <param name="polyline">the polyline</param>
        /// <returns>false if failed</returns>
        public bool Join(GeoPolyline polyline)
        {
            bool ret = false;
            if (Buffer.Count > 1 && polyline.Count > 1)
            {
                // The cases are tried in this order, and the first match wins when more than one
                // end coincides. The shared point is never duplicated.
                if (Buffer[0] == polyline[0])
                {
                    // Inserting each point at the front reverses the other polyline. For this =
                    // A-B and other = A-C-D, the result is D-C-A-B.
                    for (int i = 1; i < polyline.Count; i++)
                    {
                        Buffer.Insert(0, new GeoPoint(polyline[i]));
                    }
                    ret = true;
                }
                else if (Buffer[0] == polyline[polyline.Count - 1])
                {
                    // Walking backwards while inserting at the front keeps the other polyline's
                    // order. For this = A-B and other = C-D-A, the result is C-D-A-B.
                    for (int i = polyline.Count - 2; i >= 0; --i)
                    {
                        Buffer.Insert(0, new GeoPoint(polyline[i]));
                    }
                    ret = true;
                }
                else if (Buffer[Buffer.Count - 1] == polyline[0])
                {
                    for (int i = 1; i < polyline.Count; i++)
                    {
                        Buffer.Add(new GeoPoint(polyline[i]));
                    }
                    ret = true;
                }
                else if (Buffer[Buffer.Count - 1] == polyline[polyline.Count - 1])
                {
                    // The other polyline is appended in reverse. For this = A-B and other = C-D-B,
                    // the result is A-B-D-C.
                    for (int i = polyline.Count - 2; i >= 0; --i)
                    {
                        Buffer.Add(new GeoPoint(polyline[i]));
                    }
                    ret = true;
                }
            }
            return ret;
        }

        /// <summary>
        /// Stores a list of points to Buffer.
        /// </summary>
        /// <param name="buffer">the list of points</param>
        /// <returns>false if failed</returns>
        public bool SetGeoData(List<GeoPoint> buffer)
        {
            // A list of fewer than two points leaves the current points unchanged. When called
            // from the constructor, that leaves the polyline empty.
            if (buffer.Count >= 2)
            {
                Buffer.Clear();
                for (int i = 0; i < buffer.Count; ++i)
                {
                    Buffer.Add(new GeoPoint(buffer[i]));
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Stores geometric data from a geoJSON string.
        /// </summary>
        /// <param name="json">the geoJSON string</param>
        /// <returns>false if failed</returns>
        public bool FromGeoJson(string json)
        {
            bool ret = true;
            try
            {
                // Only GeoException counts as a parse failure here. Other exceptions propagate to
                // the caller.
                Utility.ToPolyline(json, this);
            }
            catch (GeoException)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Gets a geoJSON string that represents this polyline.
        /// </summary>
        /// <param name="includeZ">true to save Z values else false</param>
        /// <returns>geoJSON string.</returns>
        public string ToGeoJson(bool includeZ = false)
        {
            return Utility.ToGeoJson(this, includeZ);
        }

        /// <summary>
        /// Reads geometric data from a binary file.
        /// </summary>
        /// <param name="filePath">the binary file to read</param>
        /// <returns>false if failed</returns>
        public bool FromFile(string filePath)
        {
            // Any exception, including one from FromBlob, leads to false.
            bool ret = false;
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                System.IO.BinaryReader br = new System.IO.BinaryReader(fs);
                // Files larger than Int32.MaxValue bytes make Convert.ToInt32 throw. That is
                // caught, and the method returns false.
                byte[] content = br.ReadBytes(Convert.ToInt32(fs.Length));
                int read = FromBlob(content);
                br.Close();
                fs.Close();
                ret = read > 0;
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Writes this polyline to a binary file
        /// </summary>
        /// <param name="filePath">the output path of binary file</param>
        /// <returns>false if failed</returns>
        public bool ToFile(string filePath)
        {
            bool ret = false;
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.None);
                // OpenOrCreate keeps an existing file's bytes, so the file is truncated first.
                // Otherwise a shorter blob would leave old bytes at the end.
                fs.SetLength(0);
                fs.Seek(0, System.IO.SeekOrigin.Begin);
                System.IO.BinaryWriter bw = new System.IO.BinaryWriter(fs);
                byte[] content = ToBlob();
                bw.Write(content);
                bw.Close();
                fs.Close();
                ret = true;
            }
            catch (Exception)
            {
            }
            return ret;
        }

        /// <summary>
        /// Converts this polyline to binary stream(blob).
        /// </summary>
        /// <returns>blob containing points in polyline</returns>
        public byte[] ToBlob()
        {
            List<byte> Ret = new List<byte>();
            // Layout: a 4-byte point count from BitConverter, in machine byte order, followed by
            // each point's own blob in sequence.
            Ret.AddRange(BitConverter.GetBytes(Buffer.Count));
            for (int i = 0; i < Buffer.Count; i++)
            {
                Ret.AddRange(Buffer[i].ToBlob());
            }
            return Ret.ToArray();
        }

        /// <summary>
        /// Reads geometric data from a binary stream(blob).
        /// </summary>
        /// <param name="blob">the blob to read as geometric data</param>
        /// <param name="startindex">the reading start position of the blob to read</param>
        /// <returns>number of bytes read from blob. 0 if failed</returns>
        public int FromBlob(byte[] blob, int startindex = 0)
        {
            int ret = startindex;
            try
            {
                // The leading 4 bytes give the point count, matching the layout ToBlob writes.
                int length = BitConverter.ToInt32(blob, startindex);
                startindex += 4;
                // Points are cleared before reading, so a failure partway through leaves only
                // the points read so far.
                Buffer.Clear();
                for (int i = 0; i < length; ++i)
                {
                    GeoPoint p = new GeoPoint();
                    int size = p.FromBlob(blob, startindex);
                    if (size == 0)
                        return 0;
                    startindex += size;
                    Buffer.Add(p);
                }
                // The return value is the number of bytes consumed from the original start index,
                // not the new position.
                ret = startindex - ret;
            }
            catch (Exception)
            {
                ret = 0;
            }
            return ret;
        }
    }
}
